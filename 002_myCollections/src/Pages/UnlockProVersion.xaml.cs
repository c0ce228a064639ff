/*
 * Code-behind for the window where a user buys or unlocks the pro version. The constructor
 * pre-fills the email and key from MySettings, reports that the window was opened, and sets the
 * title from the current license status. The two buy buttons open a checkout page through
 * OpenPurchaseLink. Unlock_OnClick sends the entered email and key to ProVersionServices, shows a
 * message for the returned status, and stores the outcome in MySettings.IsProVersion.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls.Dialogs;
using myCollections.BL.Services;
using myCollections.Data.Azur;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.Pages;

/// <summary>
/// Interaction logic for UnlockProVersion.xaml
/// </summary>
public partial class UnlockProVersion
{
    /// <summary>
    /// Checkout pages opened by the PayPal and Stripe buttons through OpenPurchaseLink.
    /// </summary>
    private const string PayPalCheckoutUrl = "https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_PAYPAL_BUTTON_ID";
    private const string StripeCheckoutUrl = "https://buy.stripe.com/YOUR_STRIPE_PAYMENT_LINK_ID";

    public UnlockProVersion()
    {
        InitializeComponent();
        Email.Text = MySettings.Email;
        RegKey.Text = MySettings.RegKey;

        // Run on the thread pool and not awaited, so opening the window does not wait on the
        // notification and any failure in it goes unobserved.
        Task.Run(() => new AzurDal().NotifyEvent("BuyWindows"));

        WindowTitle();
    }

    /// <summary>
    /// This is async void so the constructor can start it, which means the title changes only after
    /// the status check finishes. Both Pro and SoonExpired count as registered.
    /// </summary>
    private async void WindowTitle()
    {
        var pro = await ProVersionServices.IsProVersion();
        if (pro.Status is ProVersionStatus.Pro or ProVersionStatus.SoonExpired)
            Title = Application.Current.Resources["ThisVersionIsRegistredAsPro"]!.ToString();
        else
            Title = Application.Current.Resources["ThisVersionIsLimitedTo100Records"]!.ToString();
    }

    private void Donate_Click(object sender, RoutedEventArgs e)
    {
        OpenPurchaseLink(PayPalCheckoutUrl, "BuyNowClicked");
    }

    private void Stripe_Click(object sender, RoutedEventArgs e)
    {
        OpenPurchaseLink(StripeCheckoutUrl, "BuyNowStripeClicked");
    }

    /// <summary>
    /// Both buy buttons use this method. The event is reported only when the page actually opened.
    /// Otherwise the cursor is reset and the URL is shown in an un-awaited dialog, so the user can
    /// still reach the page by hand.
    /// </summary>
    private void OpenPurchaseLink(string url, string eventName)
    {
        try
        {
            if (Util.TryOpenUrl(url, true))
            {
                Task.Run(() => new AzurDal().NotifyEvent(eventName));
                return;
            }

            Cursor = null;
            _ = DialogManager.ShowMessageAsync(
                this,
                $"{Application.Current.Resources["Sorry"]}",
                $"{Application.Current.Resources["Sorry"]} : {url}");
        }
        catch (Exception ex)
        {
            // Any exception is logged remotely and shown to the user instead of escaping the click
            // handler.
            CatchException(ex, logToAzur: true);
        }
    }

    private async void Unlock_OnClick(object sender, RoutedEventArgs e)
    {
        // Blank fields are rejected before any service call, and the pro flag is cleared.
        if (string.IsNullOrWhiteSpace(Email.Text) || string.IsNullOrWhiteSpace(RegKey.Text))
        {
            await this.ShowMessageAsync(Application.Current.Resources["Sorry"]!.ToString(),
                Application.Current.Resources["WeCantValidateYourRegistrationKey"]!.ToString()).ConfigureAwait(true);
            MySettings.IsProVersion = false;
            return;
        }
        ProVersion pr = new();
        // Trimming prevents pasted spaces from making a valid key fail.
        pr.Email = Email.Text.Trim();
        pr.Key = RegKey.Text.Trim();
        pr.Ip = MySettings.Ip;

        // asking if the user is paid for pro : 
        var result = await ProVersionServices.IsProVersion(pr).ConfigureAwait(true);

        // Pro and SoonExpired set the flag to true, while Free and Expired set it to false. Any
        // status not handled here leaves MySettings.IsProVersion as it was.
        switch (result.Status)
        {
            case ProVersionStatus.Free:
            {
                await this.ShowMessageAsync(Application.Current.Resources["Sorry"]!.ToString(),
                    Application.Current.Resources["WeCantValidateYourRegistrationKey"]!.ToString()).ConfigureAwait(true);
                MySettings.IsProVersion = false;
                break;
            }
            case ProVersionStatus.Pro:
            {
                await this.ShowMessageAsync(Application.Current.Resources["Done"]!.ToString(),
                    Application.Current.Resources["ThanksALotForYourPurchase"]!.ToString()).ConfigureAwait(true);
                MySettings.IsProVersion = true;
                break;
            }
            case ProVersionStatus.Expired:
            {
                await this.ShowMessageAsync(Application.Current.Resources["Sorry"]!.ToString(),
                    Application.Current.Resources["WeAreSorryButYourLicenseHasExpired"]!.ToString()).ConfigureAwait(true);
                MySettings.IsProVersion = false;
                break;
            }
            case ProVersionStatus.SoonExpired:
            {
                await this.ShowMessageAsync(Application.Current.Resources["Done"]!.ToString(),
                    Application.Current.Resources["AttentionYourLicenseWillSoonExpire"]!.ToString()).ConfigureAwait(true);
                MySettings.IsProVersion = true;
                break;
            }
        }

        // Setting DialogResult closes the window and hands true back to its ShowDialog caller, but
        // only after a successful unlock.
        if (MySettings.IsProVersion)
            DialogResult = true;
    }

    /// <summary>
    /// Resets the busy cursor, logs the exception with param, and shows its message without waiting
    /// for the dialog.
    /// </summary>
    private void CatchException(Exception ex, string param = "", bool logToAzur = true)
    {
        Cursor = null;
        Util.LogException(ex, param, logToAzur);
        _ = DialogManager.ShowMessageAsync(this, $"{Application.Current.Resources["Sorry"]}", ex.Message);
    }
}
