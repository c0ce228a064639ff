/*
 * Edits the picture resources of a collection item from a page and returns the BitmapImage the
 * page should show next. Delete, replace, add and drop each change item.Ressources through
 * RessourcesServices and write the caller's position back through the ref index, so that index
 * must point into item.Ressources before a delete or replace. The default resource feeds
 * item.Cover through Util.CreateSmallCover; when the last picture goes, Cover is cleared and
 * RemoveCover is set. GetImage only turns a chosen file into a big cover, and SetContextMenu
 * enables and relabels named menu items by entity type.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using myCollections.BL.Services;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.Pages
{
    internal class PagesCommonFunction
    {
        /// <summary>
        /// Removes the resource at index and returns the next image, falling back to
        /// defaultImagePath. If the removed resource was the default, the first remaining one is
        /// promoted; otherwise index steps back. Example: deleting the default at index 0 of three
        /// leaves two, the new first gets IsDefault and a small cover, and index is 0.
        /// </summary>
        public static BitmapImage DeleteImage(MyCollectionsData item , Uri defaultImagePath , ref int index)
        {
            // A null or empty list, or an out-of-range index, deletes nothing but still clears the
            // cover, as at the end of the method.
            if (item.Ressources is { Count: > 0 } && item.Ressources.Count > index && index >= 0)
            {
                Ressource selectedElement = item.Ressources.ElementAt(index);

                if (selectedElement.IsDefault)
                {
                    // Both branches take the entry out of the list, pass it to
                    // RessourcesServices.DeleteRessource with the item's ObjectType, and call
                    // Util.DeleteCacheCover with the item id.
                    item.Ressources.Remove(selectedElement);
                    RessourcesServices.DeleteRessource(selectedElement , item.ObjectType);
                    Util.DeleteCacheCover(item.Id);

                    // With the only picture gone there is nothing to promote, so the cover is
                    // cleared, RemoveCover is set and index resets to 0.
                    if (item.Ressources.Count == 0)
                    {
                        item.Cover = null;
                        item.RemoveCover = true;
                        index = 0;
                        return new BitmapImage(defaultImagePath);
                    }

                    selectedElement = item.Ressources.First();

                    // If the new first resource has no type or is a trailer, the default image is
                    // returned and no resource is marked default.
                    if (selectedElement.ResourcesType == null || selectedElement.ResourcesType.Name == RessourceType.Trailer.ToString())
                        return new BitmapImage(defaultImagePath);

                    selectedElement.IsDefault = true;
                    // The small cover is built at 200 by 150 from the promoted bytes and the item
                    // id; the returned image falls back to the default only when those bytes are
                    // null.
                    item.Cover = Util.CreateSmallCover(selectedElement.Value , 200 , 150 , item.Id);
                    index = 0;

                    return selectedElement.Value != null ? Util.CreateImage(selectedElement.Value) : new BitmapImage(defaultImagePath);
                }

                item.Ressources.Remove(selectedElement);
                RessourcesServices.DeleteRessource(selectedElement , item.ObjectType);
                Util.DeleteCacheCover(item.Id);
                // Index steps back one, for example from 2 to 1 after deleting the third of four
                // pictures, but not below the first.
                if (index > 0)
                    index--;

                // An emptied list after a non-default delete is handled as in the default branch.
                if (item.Ressources.Count == 0)
                {
                    item.Cover = null;
                    item.RemoveCover = true;
                    index = 0;
                    return new BitmapImage(defaultImagePath);
                }

                // The image shown is the first non-trailer resource, not the one at the new index;
                // a resource whose ResourcesType is null counts as a picture here.
                if (item.Ressources.Any(x => x.ResourcesType?.Name != "Trailer"))
                    return Util.CreateImage(item.Ressources.First(x => x.ResourcesType?.Name != "Trailer").Value);

                return new BitmapImage(defaultImagePath);
            }

            item.Cover = null;
            item.RemoveCover = true;

            return new BitmapImage(defaultImagePath);
        }

        /// <summary>
        /// Swaps a picked file into the resource at index, or adds it as the default when the item
        /// has no resources. Returns null and leaves item and index untouched when the dialog is
        /// cancelled, no file name comes back, or index is out of range.
        /// </summary>
        public static BitmapImage ReplaceImage(MyCollectionsData item , ref int index)
        {
            // FilterIndex is one-based, so 2 selects All files and every file type is listed at
            // first.
            OpenFileDialog objDialog = new OpenFileDialog
            {
                InitialDirectory = @"c:\" ,
                Filter           = "JPEG files (*.jpg)|*.jpg|All files (*.*)|*.*" ,
                FilterIndex      = 2 ,
                RestoreDirectory = true
            };

            if (objDialog.ShowDialog() != true)
                return null;

            if (string.IsNullOrWhiteSpace(objDialog.FileName))
                return null;

            if (item.Ressources == null || item.Ressources.Count == 0)
            {
                byte[] imageToReplace = Util.LoadImageData(objDialog.FileName);
                // The first picture is added as default, and index then points at the last entry,
                // which is 0 after one add.
                RessourcesServices.AddImage(imageToReplace , item , true);

                if (item.Ressources.Any())
                    index = item.Ressources.Count - 1;

                return Util.CreateImage(imageToReplace);
            }

            // A negative index, or one at or past Count, replaces nothing.
            if ( !(item.Ressources.Count > index && index > - 1) )
                return null;

            Ressource selectedElement = item.Ressources.ElementAt(index);
            selectedElement.Value = Util.LoadImageData(objDialog.FileName);

            // The small cover is rebuilt only when the replaced resource is the default.
            if (selectedElement.IsDefault)
                item.Cover = Util.CreateSmallCover(selectedElement.Value , 200 , 150 , item.Id);

            return Util.CreateImage(selectedElement.Value);
        }

        /// <summary>
        /// Appends a picked file as a new resource and moves index onto it; a picture added to an
        /// empty list becomes the default. Example: with two resources, the new one lands at Count
        /// - 1 = 2.
        /// </summary>
        public static BitmapImage AddImage(MyCollectionsData item , ref int index)
        {
            // The list is created before the dialog opens, so even a cancelled dialog leaves an
            // empty list rather than null.
            item.Ressources ??= new System.Collections.Generic.List<Ressource>();

            OpenFileDialog objDialog = new OpenFileDialog
            {
                InitialDirectory = @"c:\" ,
                Filter           = "JPEG files (*.jpg)|*.jpg|All files (*.*)|*.*" ,
                FilterIndex      = 2 ,
                RestoreDirectory = true
            };

            if (objDialog.ShowDialog() != true)
                return null;

            if (string.IsNullOrWhiteSpace(objDialog.FileName))
                return null;

            bool isDefault     = item.Ressources.Count == 0;
            byte[] imageToAdd  = Util.LoadImageData(objDialog.FileName);
            RessourcesServices.AddImage(imageToAdd , item , isDefault);

            index = item.Ressources.Count - 1;

            return Util.CreateImage(imageToAdd);
        }

        /// <summary>
        /// Returns what Util.CreateBigCover gives for the picked file and id, or null when no file
        /// is chosen; no item resources are touched.
        /// </summary>
        public static async Task<string> GetImage(string id)
        {
            OpenFileDialog objDialog = new OpenFileDialog
            {
                InitialDirectory = @"c:\" ,
                Filter           = "JPEG files (*.jpg)|*.jpg|All files (*.*)|*.*" ,
                FilterIndex      = 2 ,
                RestoreDirectory = true
            };

            if (objDialog.ShowDialog() == true && ! string.IsNullOrWhiteSpace(objDialog.FileName))
            {
                byte[] objImage = Util.LoadImageData(objDialog.FileName);
                return await Util.CreateBigCover(objImage , id);
            }

            return null;
        }

        /// <summary>
        /// Only an HTML drop containing the StartFragment marker and an href after it adds a
        /// picture; anything else returns null.
        /// </summary>
        public static BitmapImage ImageDrop(MyCollectionsData item , ref int index , DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.Html))
            {
                string url = (string)e.Data.GetData(DataFormats.Html);

                if (url != null && url.Contains("<!--StartFragment-->"))
                {
                    // Everything up to and including the marker is cut off, then the text after
                    // the first href=" is taken up to the next double quote. Example: a fragment
                    // beginning <a href="abc"> yields abc.
                    string identifingString = "<!--StartFragment-->";
                    url = url.Substring(url.IndexOf(identifingString , System.StringComparison.Ordinal) + identifingString.Length);
                    identifingString = "href=\"";
                    if (url.IndexOf(identifingString , System.StringComparison.InvariantCultureIgnoreCase) < 0)
                        return null;
                    url = url.Substring(url.IndexOf(identifingString , System.StringComparison.InvariantCultureIgnoreCase) + identifingString.Length);
                    identifingString = "\"";
                    url = url.Substring(0 , url.IndexOf(identifingString , System.StringComparison.InvariantCultureIgnoreCase));

                    // The dropped picture becomes default only if the item had no resources yet.
                    bool isDefault = item.Ressources == null || item.Ressources.Count == 0;

                    RessourcesServices.AddImage(Util.GetImage(url) , item , isDefault);

                    // The last entry is taken as the one just added, so index moves to Count - 1
                    // and its Value is rendered.
                    if (item.Ressources is { Count: > 0 } && item.Ressources.Last() != null)
                    {
                        index = item.Ressources.Count - 1;
                        return Util.CreateImage(item.Ressources.Last().Value);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Items whose names are not listed keep their state, and an entity type missing from an
        /// inner switch leaves that item's IsEnabled or header as it was.
        /// </summary>
        public static void SetContextMenu(EntityType entityType , ContextMenu context)
        {
            foreach (MenuItem item in context.Items)
            {
                switch (item.Name)
                {
                    // These actions are enabled whatever the entity type.
                    case "mniOpenSelected":
                    case "mniManualUpdate":
                    case "mniUpdateSelected":
                    case "mniCleanSelected":
                    case "mniDeleteSelected":
                    case "mniMarkToDeleteSelected":
                    case "mniCompleteFalse":
                    case "mniSetGenre":
                    case "mniLoanTo":
                    case "mniLoanInfo":
                    case "mniSetBack":
                    case "mniCopyTo":
                        item.IsEnabled = true;
                        break;

                    case "mniGenerateTvix":
                        switch (entityType)
                        {
                            case EntityType.Apps:
                            case EntityType.Books:
                            case EntityType.Nds:
                                item.IsEnabled = false;
                                break;

                            case EntityType.Games:
                            case EntityType.Movie:
                            case EntityType.Music:
                            case EntityType.Series:
                            case EntityType.XXX:
                                item.IsEnabled = true;
                                break;
                        }
                        break;

                    // Books is the one listed type that enables sending to Kindle.
                    case "mniSendKindle":
                        switch (entityType)
                        {
                            case EntityType.Apps:
                            case EntityType.Games:
                            case EntityType.Movie:
                            case EntityType.Music:
                            case EntityType.Nds:
                            case EntityType.Series:
                            case EntityType.XXX:
                                item.IsEnabled = false;
                                break;

                            case EntityType.Books:
                                item.IsEnabled = true;
                                break;
                        }
                        break;

                    case "mniToWatch":
                        item.IsEnabled = true;
                        switch (entityType)
                        {
                            case EntityType.Apps:
                            case EntityType.Games:
                            case EntityType.Nds:
                                // SetResourceReference ties the header to a resource key instead
                                // of fixed text, so the label follows whatever resource currently
                                // supplies that key.
                                item.SetResourceReference(MenuItem.HeaderProperty , "ToTest2");
                                break;

                            case EntityType.Books:
                                item.SetResourceReference(MenuItem.HeaderProperty , "ToRead2");
                                break;

                            case EntityType.Music:
                                item.SetResourceReference(MenuItem.HeaderProperty , "ToHear2");
                                break;

                            case EntityType.Movie:
                            case EntityType.Series:
                            case EntityType.XXX:
                                item.SetResourceReference(MenuItem.HeaderProperty , "ToWatch2");
                                break;
                        }
                        break;

                    // Uses the same grouping as mniToWatch, pairing each to-do label with its done
                    // label; Books and Music use keys without the 2 suffix.
                    case "mniSeen":
                        item.IsEnabled = true;
                        switch (entityType)
                        {
                            case EntityType.Apps:
                            case EntityType.Games:
                            case EntityType.Nds:
                                item.SetResourceReference(MenuItem.HeaderProperty , "Tested2");
                                break;

                            case EntityType.Books:
                                item.SetResourceReference(MenuItem.HeaderProperty , "Read");
                                break;

                            case EntityType.Music:
                                item.SetResourceReference(MenuItem.HeaderProperty , "Heard");
                                break;

                            case EntityType.Movie:
                            case EntityType.Series:
                            case EntityType.XXX:
                                item.SetResourceReference(MenuItem.HeaderProperty , "Seen2");
                                break;
                        }
                        break;
                }
            }
        }
    }
}
