/*
 * Turns book and music XML elements into flat string records. Each static XmlToDataCrow reads
 * named child elements through the GetElementValue extension and copies them into properties,
 * keeping every value as text.
 */
using myCollections.Utils;
using System.Xml.Linq;

namespace myCollections.Data.Rest.DataCrow
{
    class DataCrowBook
    {
        public string Author { get; set; }
        public string Title { get; set; }
        public string Pages { get; set; }
        public string Isbn { get; set; }
        public string Editor { get; set; }
        public string Booktitle { get; set; }
        public string Year { get; set; }
        public string Description { get; set; }
        public string Format { get; set; }

        /// <summary>
        /// Returns null for a null element. Otherwise it maps authors-list to Author, label to
        /// Booktitle, publishers-list to Editor, isbn-13 to Isbn and binding to Format.
        /// </summary>
        public static DataCrowBook XmlToDataCrow(XElement objRest)
        {
            DataCrowBook objDataCrow = null;

            if (objRest != null)
            {
                objDataCrow = new DataCrowBook()
                {
                    Author = objRest.GetElementValue("authors-list"),
                    Booktitle = objRest.GetElementValue("label"),
                    Editor = objRest.GetElementValue("publishers-list"),
                    Isbn = objRest.GetElementValue("isbn-13"),
                    Pages = objRest.GetElementValue("pages"),
                    Description = objRest.GetElementValue("description"),
                    Format = objRest.GetElementValue("binding")
                };
                // Title and Year are set after construction; the order has no effect because each
                // read is independent.
                objDataCrow.Title = objRest.GetElementValue("title");
                objDataCrow.Year = objRest.GetElementValue("year");
            }

            return objDataCrow;
        }
    }

    class DataCrowMusic
    {
        public string Artist { get; set; }
        public string Title { get; set; }
        public string Created { get; set; }
        public string EAN { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Returns null for a null element. Otherwise it maps artists-list to Artist, ean to EAN
        /// and description to Description.
        /// </summary>
        public static DataCrowMusic XmlToDataCrow(XElement objRest)
        {
            DataCrowMusic objDataCrow = null;

            if (objRest != null)
            {
                objDataCrow = new DataCrowMusic()
                {
                    Artist = objRest.GetElementValue("artists-list"),
                    EAN = objRest.GetElementValue("ean"),
                    Description = objRest.GetElementValue("description"),
                };
                objDataCrow.Title = objRest.GetElementValue("title");
                // Created is filled from the year element, not from any created element.
                objDataCrow.Created = objRest.GetElementValue("year");
            }

            return objDataCrow;
        }
    }
}
