using myCollections.Data.SqlLite;
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

/// <summary>
/// An e-book reader (a Kindle) plugged in as a drive: the folder its books go to is named by the
/// MYCOLLECTIONS_KINDLE_PATH environment variable, else the Kindle:Path app setting.
/// </summary>
internal static class EBookReaderServices
{
    /// <summary>The reader's folder, or null when none is set or it is not there (not plugged in).</summary>
    public static string GetReader()
    {
        var path = Environment.GetEnvironmentVariable("MYCOLLECTIONS_KINDLE_PATH") ?? ConfigurationManager.AppSettings["Kindle:Path"];
        return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) ? path : null;
    }

    /// <summary>Copies the book's file into the reader's folder; false when the book has no file there.</summary>
    public static async Task<bool> CopyToReader(string reader, string id)
    {
        var book = await new BookServices().GetItem(id, false).ConfigureAwait(false) as Books;
        var file = string.IsNullOrWhiteSpace(book?.FileName) ? null : Path.Combine(book.FilePath ?? string.Empty, book.FileName);
        if (file == null || !File.Exists(file)) return false;
        File.Copy(file, Path.Combine(reader, Path.GetFileName(file)), true);
        return true;
    }
}
