namespace myCollections.Data.Rest.GoodReads;

using System.Xml.Serialization;

/// <summary>API result for Goodreads Author.show</summary>
public class GoodReadsAuthorShowResponse
{
    /// <summary>
    /// The XmlSerializer matches element names exactly and by case, so each name here must equal
    /// the tag sent by the service.
    /// </summary>
    [XmlElement(ElementName = "Request")]
    /// <summary>Get or Set Request</summary>
    public GoodReadRequest Request { get; set; }

    [XmlElement(ElementName = "author")]
    /// <summary>Get or Set author</summary>
    public GoodReadsAuthor Author { get; set; }
}

/// <summary>API result for a Goodread Author</summary>
public class GoodReadsAuthor
{
    /// <summary>
    /// Deserialization fails if the id element holds no integer text.
    /// </summary>
    [XmlElement(ElementName = "id")]
    /// <summary>Get or Set Id</summary>
    public int Id { get; set; }
 
    [XmlElement(ElementName = "name")]
    /// <summary>Get or Set name</summary>
     public string Name { get; set; }
 
    [XmlElement(ElementName = "link")]
    /// <summary>Get or Set Link</summary>
     public string Link { get; set; }
 
    /// <summary>
    /// An int property means an empty element fails to parse instead of becoming null.
    /// </summary>
    [XmlElement(ElementName = "fans_count")]
    /// <summary>Get or Set fan count</summary>
     public int FansCount { get; set; }
 
    [XmlElement(ElementName = "image_url")]
    /// <summary>Get or Set imate url</summary>
     public string ImageUrl { get; set; }
 
    [XmlElement(ElementName = "small_image_url")]
    /// <summary>Get or Set small image url</summary>
     public string SmallImageUrl { get; set; }
 
    /// <summary>
    /// Same parse rule as FansCount: the element must hold an integer.
    /// </summary>
    [XmlElement(ElementName = "works_count")]
    /// <summary>Get or Set number of works</summary>
     public int Workscount { get; set; }
 
    [XmlElement(ElementName = "gender")]
    /// <summary>Get or Set gender</summary>
     public string Gender { get; set; }
 
    [XmlElement(ElementName = "hometown")]
    /// <summary>Get or Set hometown</summary>
     public string Hometown { get; set; }
 
    /// <summary>
    /// Kept as a string because the element may be empty or hold a partial date.
    /// </summary>
    [XmlElement(ElementName = "born_at")]
    /// <summary>Get or Set birth date</summary>
     public string BornAt { get; set; }
 
    [XmlElement(ElementName = "died_at")]
    /// <summary>Get or Set date of death</summary>
     public string DiedAt { get; set; }
}

/// <summary>API results for Goodreads request object</summary>
public class GoodReadRequest
{
    /// <summary>
    /// The XmlSerializer expects the literal text "true" or "false" here; any other text fails the
    /// bool parse.
    /// </summary>
    [XmlElement(ElementName = "authentication")]
    /// <summary>Get or Set authentication</summary>
    public bool Authentication { get; set; }

    [XmlElement(ElementName = "key")]
    /// <summary>Get or Set key</summary>
    public string Key { get; set; }

    [XmlElement(ElementName = "method")]
    /// <summary>Get or Set method</summary>
    public string Method { get; set; }
}

/// <summary>API result for Goodreads object Best Book</summary>
public class GoodReadsBestBook
{
    /// <summary>
    /// Parsing requires integer text in this element.
    /// </summary>
    [XmlElement(ElementName = "id")]
    /// <summary>Get or Set id</summary>
    public int Id { get; set; }

    [XmlElement(ElementName = "title")]
    /// <summary>Get or Set title</summary>
    public string Title { get; set; }

    [XmlElement(ElementName = "author")]
    /// <summary>Get or Set author</summary>
    public GoodReadsBestBookAuthor Author { get; set; }

    [XmlElement(ElementName = "image_url")]
    /// <summary>Get or Set image url</summary>
    public string ImageUrl { get; set; }

    [XmlElement(ElementName = "small_image_url")]
    /// <summary>Get or Set small image url</summary>
    public string SmallImageUrl { get; set; }
}

/// <summary>API result for Goodreads object Best Book Author</summary>
public class GoodReadsBestBookAuthor
{
    [XmlElement(ElementName = "id")]
    /// <summary>Get or Set id</summary>
    public int Id { get; set; }

    [XmlElement(ElementName = "name")]
    /// <summary>Get or Set name</summary>
    public string Name { get; set; }
}

/// <summary>API result for GoodReadsBookshelfs object</summary>
public class GoodReadBookShelfs
{
    /// <summary>
    /// An array bound with XmlElement reads repeated shelf elements that sit directly under this
    /// node, with no wrapping element.
    /// </summary>
    [XmlElement(ElementName = "shelf")]
    /// <summary>Get or Set shelf</summary>
    public GoodReadBookShelf[] Shelf { get; set; }
}
