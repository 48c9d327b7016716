/*
 * Models for the payment popups and the guest-screen QR window. PhoneKeyboardModel passes on the
 * entered phone number or a back request, then closes. WaitPayModel polls a payment check on a
 * thread-pool timer until it reports paid or the cashier cancels, and it runs at most one of the
 * paid and cancel callbacks. GuestQrCodeModel renders a payment URL as a PNG QR code and raises
 * PropertyChanged so the bound image refreshes.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Plugin.Ixtano.App.Wpf.Base;
using QRCoder;
using Serilog;

namespace Plugin.Ixtano.App.Wpf.Models
{
    public class ClosePopupModel : ModelBase
    {
        public ClosePopupModel(string title, string description)
        {
            Title = title;
            Description = description;
            CloseCommand = new RelayCommand(() => Close?.Invoke());
        }

        public string Title { get; }
        public string Description { get; }
        public RelayCommand CloseCommand { get; }
    }

    public class PhoneKeyboardModel : ModelBase
    {
        public PhoneKeyboardModel(string title, string description, Action<string> onApply, Action onGoToBack)
        {
            Title = title;
            Description = description;
            ApplyCommand = new RelayCommand(() =>
            {
                onApply(Phone);
                Close?.Invoke();
            });
            BackCommand = new RelayCommand(() =>
            {
                onGoToBack();
                Close?.Invoke();
            });
        }

        public string Title { get; }
        public string Description { get; }
        /// <summary>
        /// The field starts with the +998 prefix for the cashier to complete.
        /// </summary>
        public string Phone { get; set; } = "+998";
        public RelayCommand ApplyCommand { get; }
        public RelayCommand BackCommand { get; }
    }

    /// <summary>
    /// Ожидание оплаты: проверяет оплату каждые 2 секунды, пока она не пройдет или кассир не отменит
    /// </summary>
    public class WaitPayModel : ModelBase
    {
        private readonly Timer _timer;
        private int _finished;

        public WaitPayModel(string title, string description, Action onPaid, Action onCancel, Func<bool> checkPay)
        {
            Title = title;
            Description = description;
            CancelCommand = new RelayCommand(() => Finish(onCancel));
            // One-shot timer that reschedules itself from its own callback, so checks never
            // overlap. Each check starts 2 seconds after the previous one finished.
            _timer = new Timer(_ =>
            {
                // Checks are re-armed only while _finished is 0. A check already running when the
                // cashier cancels can still report paid, but Finish ignores it.
                if (IsPaid(checkPay))
                    Finish(onPaid);
                else if (_finished == 0)
                    _timer.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
            });
            // The first check runs immediately.
            _timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        public string Title { get; }
        public string Description { get; }
        public RelayCommand CancelCommand { get; }

        /// <summary>
        /// An exception from the check counts as not paid, so a network error just leads to another
        /// attempt 2 seconds later.
        /// </summary>
        private static bool IsPaid(Func<bool> checkPay)
        {
            try
            {
                return checkPay();
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Проверка оплаты не удалась: {Message}", exception.Message);
                return false;
            }
        }

        private void Finish(Action action)
        {
            // The atomic flag lets only the first caller, paid or cancel, run its callback and
            // close the window. Later calls return at once.
            if (Interlocked.Exchange(ref _finished, 1) == 1)
                return;
            action();
            Close?.Invoke();
        }
    }
}

namespace Plugin.Ixtano.App.Wpf.Models.GuestScreen
{
    public class GuestQrCodeModel : ModelBase, INotifyPropertyChanged
    {
        private byte[] _qrCode;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PNG с QR-кодом ссылки на оплату
        /// </summary>
        public byte[] QrCode
        {
            get => _qrCode;
            private set
            {
                _qrCode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QrCode)));
            }
        }

        /// <summary>
        /// Uses ECC level M and 10 pixels per module. Assigning the property notifies the bindings.
        /// </summary>
        public void ShowPayUrl(string payUrl) =>
            QrCode = new PngByteQRCode(new QRCodeGenerator().CreateQrCode(payUrl, QRCodeGenerator.ECCLevel.M)).GetGraphic(10);
    }
}
