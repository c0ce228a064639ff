using System;
using System.Collections.Generic;

namespace myCollections.Data.Rest.GoogleBooks;

/// <summary>
/// Layer info object
/// Contains Layers
/// </summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksLayerInfo
{
    /// <summary>List of layers summarizing the layers found in this book.</summary>
    public List<GoogleBooksLayer> Layers { get; set; }
}

/// <summary>Single layer object</summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksLayer
{
    /// <summary>Layer Id</summary>
    /// <remarks>Not sure how/if it is actually populated</remarks>
    public string LayerId { get; set; }

    /// <summary>The volume annotations version this layer pertains to</summary>
    /// <remarks>Not sure how/if it is actually populated</remarks>
    public string VolumeAnnotationsVersion { get; set; }
}

/// <summary>Panelization object</summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksPanelizationSummary
{
    /// <summary>Indicates whether the volume has text in the Bubbles format.</summary>
    public bool ContainsEpubBubbles { get; set; }

    /// <summary>Indicates whether the volume has images in the Bubbles format.</summary>
    public bool ContainsImageBubbles { get; set; }

    /// <summary>The panelization version of the Bubbles format content.</summary>
    /// <remarks>Not sure how/if it is actually populated</remarks>
    public string EPubBubbleVersion { get; set; }

    /// <summary>The panelization version of the Bubbles format images.</summary>
    /// <remarks>Not sure how/if it is actually populated</remarks>
    public string ImageBubbleVersion { get; set; }
}
