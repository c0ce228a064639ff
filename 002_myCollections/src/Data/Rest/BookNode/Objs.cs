/*
 * Data shapes for a book search response that holds lists of books, authors, series, themes, users
 * and characters under the searched terms. Books nest their authors, and an author may nest a
 * BookNodeObj with its own first and last name fields. Many collections are typed as List<object>,
 * so their items have no fixed shape here and consumers must inspect them at run time.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace myCollections.Data.Rest.BookNode
{
    /// <summary>
    /// Holds two independent sets of identity and name fields: Idauteur, Nom, _Prenom and _Nom,
    /// alongside Id, Name, Firstname and Lastname. A consumer must pick whichever set was filled.
    /// </summary>
    class BookNodeAuthor
    {
        public int Idauteur { get; set; }
        public string Nom { get; set; }
        public string _Prenom { get; set; }
        public string _Nom { get; set; }
        public string Href { get; set; }
        public BookNodeObj Obj { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Books_Href { get; set; }
        public int Book_Count { get; set; }
        public string Cover { get; set; }
        public string Cover_Medium { get; set; }
        public string Cover_Quick_Search { get; set; }
    }

    class BookNodeBook
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public string Href { get; set; }
        public string Href_Actors { get; set; }
        public List<BookNodeAuthor> Authors { get; set; }
        public List<object> Themes { get; set; }
        public string Cover_Double { get; set; }
        public string Cover_Medium { get; set; }
        public string Cover_Small { get; set; }
        public string Cover_Quick_Search { get; set; }
        public int Reader_Count { get; set; }
        public List<object> Releases { get; set; }
        public List<object> Alternate_titles { get; set; }
        public List<object> Platforms { get; set; }
        public List<object> Custom { get; set; }
        public string Href_Characters { get; set; }
        public string Media_Type { get; set; }
        public string Media_Type_Name { get; set; }
        public string Media_Type_Name_Short { get; set; }
        public string Media_Type_Name_Plural { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Release date and year are object-typed, so either a number or text can be held, and
        /// callers need a type check before use.
        /// </summary>
        public object First_Release_Date { get; set; }
        public object First_Release_Year { get; set; }
        public List<object> Characters { get; set; }
        public List<object> Actors { get; set; }
        public List<object> Tropes { get; set; }
        public object Serie_Info { get; set; }
    }

    /// <summary>
    /// Public, and uses lower-case snake names instead of the PascalCase used by most types here.
    /// </summary>
    public class BookNodeCharacter
    {
        public int id { get; set; }
        public string full_name { get; set; }
        public string route_character_books { get; set; }
        public int books_count { get; set; }
    }

    class BookNodeObj
    {
        public int Id { get; set; }
        public string Prenom { get; set; }
        public string Nom { get; set; }
        public int CmptUser { get; set; }
        public int CmptUserLove { get; set; }
        public List<object> Properties { get; set; }
        public List<object> Singledata { get; set; }
        public int Ln { get; set; }
    }

    class BookNodeSearchResponse
    {
        public string terms { get; set; }
        public List<BookNodeBook> books { get; set; }
        public List<BookNodeAuthor> authors { get; set; }
        public List<BookNodeSeries> series { get; set; }
        public List<BookNodeTheme> themes { get; set; }
        public List<BookNodeUser> users { get; set; }
        /// <summary>
        /// Only this list has a capitalised name; the other lists keep lower-case names.
        /// </summary>
        public List<BookNodeCharacter> Characters { get; set; }
    }
}
