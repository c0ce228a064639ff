/*
 * Property-bag types that describe product search and lookup responses from the bol source.
 * BolSearchResponse carries the echoed request, a total count and categories, while
 * BolParseResponse carries only a product list. Each BolProduct nests its URLs, images, media,
 * offer data, category paths, attribute groups and entity groups. Each offer points to a seller,
 * which holds rating and review-count objects. No type contains logic, and prices, dates and
 * seller ratings are kept as strings, so any numeric or date handling is left to consumers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace myCollections.Data.Rest.Bol
{
    /// <summary>
    /// Key, display label and value for one product attribute; attributes are grouped under a
    /// titled BolAttributeGroup.
    /// </summary>
    class BolAttribute
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Value { get; set; }
    }

    class BolAttributeGroup
    {
        public string Title { get; set; }
        public List<BolAttribute> Attributes { get; set; }
    }

    /// <summary>
    /// Category with a numeric id and the number of products in it. It appears both in the search
    /// result's category list and in the echoed request.
    /// </summary>
    class BolCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int ProductCount { get; set; }
    }

    class BolEntitie
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }

    class BolEntityGroup
    {
        public string Title { get; set; }
        public List<BolEntitie> Entities { get; set; }
    }

    /// <summary>
    /// BolImage and BolMedia share the same Type, Key and Url shape but fill separate lists on
    /// BolProduct.
    /// </summary>
    class BolImage
    {
        public string Type { get; set; }
        public string Key { get; set; }
        public string Url { get; set; }
    }

    class BolMedia
    {
        public string Type { get; set; }
        public string Key { get; set; }
        public string Url { get; set; }
    }

    class BolOffer
    {
        public string Id { get; set; }
        public string Condition { get; set; }
        /// <summary>
        /// Price stays a string, so comparing or summing offers needs parsing with a known number
        /// format.
        /// </summary>
        public string Price { get; set; }
        public string AvailabilityCode { get; set; }
        public string AvailabilityDescription { get; set; }
        public string Comment { get; set; }
        public BolSeller Seller { get; set; }
        public bool BestOffer { get; set; }
        public string ReleaseDate { get; set; }
    }

    /// <summary>
    /// Offer counts split by seller kind, alongside the offers themselves. The counts are plain
    /// ints and read 0 when unset.
    /// </summary>
    class BolOfferData
    {
        public int BolCom { get; set; }
        public int NonProfessionalSellers { get; set; }
        public int ProfessionalSellers { get; set; }
        public List<BolOffer> Offers { get; set; }
    }

    class BolOriginalRequest
    {
        public BolCategory Category { get; set; }
    }

    class BolParentCategorie
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One path of parent categories. A product holds a list of such paths, so it can sit under
    /// several category chains.
    /// </summary>
    class BolParentCategoryPath
    {
        public List<BolParentCategorie> ParentCategories { get; set; }
    }

    class BolParseResponse
    {
        public List<BolProduct> Products { get; set; }
    }

    class BolProduct
    {
        public string Id { get; set; }
        public string Ean { get; set; }
        public string Gpc { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string SpecsTag { get; set; }
        public string Summary { get; set; }
        public int Rating { get; set; }
        public string ShortDescription { get; set; }
        public string LongDescription { get; set; }
        public List<BolUrl> Urls { get; set; }
        public List<BolImage> Images { get; set; }
        public List<BolMedia> Media { get; set; }
        public BolOfferData OfferData { get; set; }
        public List<BolParentCategoryPath> ParentCategoryPaths { get; set; }
        public List<BolAttributeGroup> AttributeGroups { get; set; }
        public List<BolEntityGroup> EntityGroups { get; set; }
    }

    /// <summary>
    /// Review counts by sentiment. The same type serves both RecentReviewCounts and
    /// AllReviewsCounts on BolSeller.
    /// </summary>
    class BolRecentReviewCounts
    {
        public int PositiveReviewCount { get; set; }
        public int NeutralReviewCount { get; set; }
        public int NegativeReviewCount { get; set; }
        public int TotalReviewCount { get; set; }
    }

    class BolSearchResponse
    {
        public BolOriginalRequest OriginalRequest { get; set; }
        public int TotalResultSize { get; set; }
        public List<BolProduct> Products { get; set; }
        public List<BolCategory> Categories { get; set; }
    }

    class BolSeller
    {
        public string Id { get; set; }
        public string SellerType { get; set; }
        public string DisplayName { get; set; }
        public string Url { get; set; }
        public bool TopSeller { get; set; }
        public string Logo { get; set; }
        public BolSellerRating SellerRating { get; set; }
        public BolRecentReviewCounts RecentReviewCounts { get; set; }
        public BolRecentReviewCounts AllReviewsCounts { get; set; }
        public string SellerInformation { get; set; }
        public bool UseWarrantyRepairConditions { get; set; }
        public string ApprovalPercentage { get; set; }
        public string RegistrationDate { get; set; }
    }

    class BolSellerRating
    {
        public string RatingMethod { get; set; }
        public string SellerRating { get; set; }
        public string ProductInformationRating { get; set; }
        public string DeliveryTimeRating { get; set; }
        public string ShippingRating { get; set; }
        public string ServiceRating { get; set; }
    }

    class BolUrl
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
