/*
 * Exposes static iTunes search and lookup calls backed by one shared ITunesClient, which the
 * static constructor creates with a store country taken from the current region. Each public
 * method forwards to that client.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using myCollections.Data;

namespace myCollections.BL.Providers;

internal static class ITunesServices
{
    private static readonly ITunesClient client;

    static ITunesServices()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
        // This ten-second timeout applies to every request made through the shared client.
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        client = new ITunesClient(http, GetStoreCountry());
    }

    public static Collection<PartialMatche> Search(string album, string artist)
    {
        // Blocks the calling thread until the async search finishes; GetAwaiter rethrows the
        // original exception rather than an AggregateException.
        return SearchAsync(album, artist).GetAwaiter().GetResult();
    }

    public static Task<Collection<PartialMatche>> SearchAsync(string album, string artist)
    {
        return client.SearchAsync(album, artist);
    }

    public static Collection<PartialMatche> SearchByBarcode(string barcode)
    {
        return client.SearchByBarcode(barcode);
    }

    public static Task<Collection<PartialMatche>> SearchByBarcodeAsync(string barcode)
    {
        return client.SearchByBarcodeAsync(barcode);
    }

    /// <summary>
    /// Returns the client's pending task; callers await it to get the Hashtable.
    /// </summary>
    public static Task<Hashtable> Parse(string id)
    {
        return client.ParseAsync(id);
    }

    private static string GetStoreCountry()
    {
        try
        {
            return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
        catch (ArgumentException)
        {
            // If reading the current region throws ArgumentException, searches fall back to the US
            // store.
            return "US";
        }
    }
}
