using myCollections.BL.Services;
using myCollections.Data.Azur;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Properties;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;

namespace myCollections
{
    public partial class App : Application
    {
        /// <summary>The sort the item tooltips follow.</summary>
        public Order CurrentOrder { get; set; }

        /// <summary>
        /// Opens the collection used last (a first start, or a missing or damaged file, gets a copy
        /// of the empty database), then the main window.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                var last = Settings.Default.SavedConnections?.Split(';').FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
                var selection = await DatabaseServices.ChangeConnectionAsync(last ?? await Dal.GetConfig()).ConfigureAwait(true);
                await DatabaseOpened(selection.DatabasePath).ConfigureAwait(true);
                StartCatalogPublishing();
                _ = new AzurDal().NotifyStart();
            }
            catch (Exception ex)
            {
                Util.LogException(ex);
                MessageBox.Show(ex.Message, "myCollections");
                Shutdown();
                return;
            }

            MainWindow = new Main();
            MainWindow.Show();
        }

        /// <summary>
        /// Puts the collection first in the saved list, so the next start opens it, gives it the client
        /// IP the telemetry sends (MySettings.Ip) when it has none, and checks its licence.
        /// </summary>
        internal static async Task DatabaseOpened(string path)
        {
            Settings.Default.SavedConnections = string.Join(";", new[] { path }.Concat(
                (Settings.Default.SavedConnections ?? string.Empty).Split(';').Where(saved => !string.IsNullOrWhiteSpace(saved) && saved != path)));
            Settings.Default.Save();
            await ClientIpStore.GetOrCreateAsync(Dal.ConnectionString, GetLocalIpAsync).ConfigureAwait(true);
            MySettings.IsProVersion = await ProVersionServices.IsProVersionBool().ConfigureAwait(true);
        }

        /// <summary>This machine's first IPv4 network address; null (nothing stored) when it has none.</summary>
        private static async Task<string> GetLocalIpAsync()
        {
            try
            {
                return (await Dns.GetHostAddressesAsync(Dns.GetHostName()).ConfigureAwait(false))
                    .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))?.ToString();
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
