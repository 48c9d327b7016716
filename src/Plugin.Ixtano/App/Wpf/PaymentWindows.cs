/*
 * Shows the in-hall payment UI. ShowQrOrAskPhone prefers the guest screen: it displays the QR code
 * there, registers the window's close action with ScreenChangeHandler and returns null. When there
 * is no guest screen, it returns the phone entry view instead. WaitPay builds the view that polls
 * the payment check.
 */
using System;
using Plugin.Ixtano.App.Handlers;
using Plugin.Ixtano.App.Wpf.Views;
using Plugin.Ixtano.App.Wpf.Views.GuestScreen;

namespace Plugin.Ixtano.App.Wpf
{
    /// <summary>
    /// Окна оплаты в зале
    /// </summary>
    public static class PaymentWindows
    {
        /// <summary>
        /// QR-код ссылки на оплату на гостевом экране, а без него - окно ввода телефона гостя
        /// </summary>
        public static object ShowQrOrAskPhone(string payUrl, Action<string> sendToPhone, Action cancel)
        {
            var guestView = GuestQrCodeView.ShowGuestPaymentView();
            if (guestView == null)
                return PhoneKeyboardView.Generator("Телефон гостя", "Введите номер телефона гостя для отправки счета", sendToPhone, cancel);

            // Runs on the guest window's UI thread, because the model change updates WPF bindings.
            guestView.Dispatcher.Invoke(() => guestView.Model.ShowPayUrl(payUrl));
            // ScreenChangeHandler clears and invokes this action when the screen leaves Payment,
            // closing the guest window once.
            ScreenChangeHandler.CloseGuestWindow = () => guestView.Dispatcher.BeginInvoke(new Action(guestView.Close));
            return null;
        }

        public static object WaitPay(string title, string description, Action onPaid, Action onCancel, Func<bool> checkPay) =>
            WaitPayView.Generator(title, description, _ => { }, onPaid, onCancel, checkPay);
    }
}
