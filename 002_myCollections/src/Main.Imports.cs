/*
 * Each import asks for a file or folder, turns it into an import operation and hands that to
 * RunImport. RunImport shows the operation in a modal progress window, disposes it when the window
 * closes and reloads the grid when the imported kind is the one shown. Errors from the dialogs,
 * file reading or parsing go to CatchException.
 */
using Microsoft.Win32;
using myCollections.BL.Imports;
using myCollections.BL.Services;
using myCollections.Controls;
using myCollections.Data.Rest.Collectorz.Game;
using myCollections.Utils.Enums;
using Ookii.Dialogs.Wpf;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace myCollections
{
    /// <summary>The imports of the File menu, each run in the progress window.</summary>
    public partial class Main
    {
        /// <summary>An exported XML file (one game per element under the root), or lines separated by ';' onto the "None" media.</summary>
        async partial void ImportGames()
        {
            try
            {
                var dialog = new OpenFileDialog { Filter = "XML or text files (*.xml;*.csv;*.txt)|*.xml;*.csv;*.txt|All files (*.*)|*.*" };
                if (dialog.ShowDialog(this) != true) return;
                // The extension is compared case-insensitively. Only the text branch awaits, to
                // get the Id of the media named "None", and ConfigureAwait(true) keeps RunImport
                // on the UI thread.
                RunImport(string.Equals(Path.GetExtension(dialog.FileName), ".xml", StringComparison.OrdinalIgnoreCase)
                    ? new ImportGames(XDocument.Load(dialog.FileName).Root.Elements().ToList())
                    : new ImportGames(File.ReadAllLines(dialog.FileName).ToList(), (await MediaServices.Get("None", true).ConfigureAwait(true)).Id),
                    EntityType.Games);
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        /// <summary>A Collectorz game export (gameinfo, gamelist, game).</summary>
        partial void ImportCollectorzGames()
        {
            try
            {
                var dialog = new OpenFileDialog { Filter = "XML files (*.xml)|*.xml" };
                if (dialog.ShowDialog(this) != true) return;
                using var stream = File.OpenRead(dialog.FileName);
                // XmlRootAttribute names the document root gameinfo. A missing list or missing
                // games become an empty collection, so the import runs with no games instead of
                // throwing.
                var info = (CollectorzGameInfo)new XmlSerializer(typeof(CollectorzGameInfo), new XmlRootAttribute("gameinfo")).Deserialize(stream);
                RunImport(new ImportCollectorzGames(info?.CollectorzGameList?.CollectorzGames ?? []), EntityType.Games);
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        /// <summary>The tvshow.nfo files of a Kodi series folder.</summary>
        partial void ImportKodiSeries()
        {
            try
            {
                var dialog = new VistaFolderBrowserDialog { Description = Application.Current.Resources["SelectFolder"].ToString(), UseDescriptionForTitle = true };
                if (dialog.ShowDialog() != true) return;
                // All subfolders are searched. Files LoadNfo cannot parse are dropped by the null
                // check, and only roots named tvshow are kept.
                RunImport(new ImportMoviesKodiSerie(Directory.GetFiles(dialog.SelectedPath, "*.nfo", SearchOption.AllDirectories)
                    .Select(LoadNfo).Where(node => node?.Name.LocalName == "tvshow").ToArray()), EntityType.Series);
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        /// <summary>The file's XML; null for the nfo files Kodi writes that aren't (a bare address, several episodes).</summary>
        private static XElement LoadNfo(string path)
        {
            try
            {
                // Only XmlException is caught; a file that cannot be read still throws and ends
                // the whole import in the caller.
                return XElement.Load(path);
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private async void RunImport(IProgressOperation operation, EntityType kind)
        {
            // ShowDialog blocks until the progress window closes, so the operation is disposed
            // only after it has ended.
            using (operation)
                new Pages.ProgressBar(operation) { Owner = this }.ShowDialog();
            // Importing a kind other than the one shown leaves the grid as it is.
            if (_kind == kind)
                await LoadItems(kind);
        }
    }
}
