/*
 * Lists eighteen language codes, with FR first at zero and JA last at seventeen.
 */
namespace myCollections.Utils.Enums;

public enum LanguageType
{
    FR,
    EN,
    DU,
    DE,
    ES,
    BR,
    RU,
    UK,
    IT,
    CN,
    TK,
    ZH,
    PT,
    PE,
    GE,
    PL,
    KO,
    JA
}
