/*
 * Backs the registration dialog, with Email prefilled from the service. RegisterOnline and
 * RegisterWithKey first reject a blank email, then pass the trimmed email to RegistrationService
 * and turn the result code into a localized Message. State is computed from the service on every
 * read, so it is re-notified after each register or unregister call. Close and Exit raise
 * OnCloseAction with false and true.
 */
using System;
using Caliburn.Micro;
using MiroRen;
using P1Infrastructure.Localization;
using P1WindowsFoundation.Window;

namespace InSight.UiAppRegistration
{
    /// <summary>
    /// Content of the registration dialog: the registration state and this host's registration
    /// info; registers an email online or with a key, unregisters. OnCloseAction tells whether the
    /// application should end.
    /// </summary>
    public class UiRegistrationViewModel : PropertyChangedBase
    {
        private readonly RegistrationService _registrationService;
        private string _email;
        private string _registrationKey;
        private string _message;

        public UiRegistrationViewModel(RegistrationService registrationService)
        {
            _registrationService = registrationService;
            _email = registrationService.Email;
        }

        public event Action<bool> OnCloseAction;

        public UiWindowViewModel WindowViewModel { get; set; }

        public string RegistrationInfo => _registrationService.RegistrationInfoAsText;

        public string State
        {
            get
            {
                if (!_registrationService.IsRegistered)
                {
                    // All texts are looked up in the "Registration" category of the string table.
                    return Strings.Lookup("Registration", "Not registered");
                }
                var expiry = _registrationService.ExpiryDate;
                // The expiry part is added only when the service reports a date, written in short
                // date form ("d").
                return Strings.Lookup("Registration", "Registered to") + " " + _registrationService.Email +
                       (expiry.HasValue ? $" ({Strings.Lookup("Registration", "expires")} {expiry:d})" : "");
            }
        }

        public string Email
        {
            get => _email;
            set => Set(ref _email, value);
        }

        public string RegistrationKey
        {
            get => _registrationKey;
            set => Set(ref _registrationKey, value);
        }

        public string Message
        {
            get => _message;
            private set => Set(ref _message, value);
        }

        /// <summary>
        /// Message shows "Registering..." while the online call is awaited, and the result message
        /// then replaces it.
        /// </summary>
        public async void RegisterOnline()
        {
            if (CheckEmail())
            {
                Message = Strings.Lookup("Registration", "Registering...");
                ShowResult(await _registrationService.Register(Email.Trim()));
            }
        }

        public void RegisterWithKey()
        {
            if (CheckEmail())
            {
                // A null key becomes an empty string before trimming, so the service never
                // receives null.
                ShowResult(_registrationService.Register(Email.Trim(), (RegistrationKey ?? "").Trim()));
            }
        }

        public void Unregister()
        {
            // The bool from Unregister picks which of the two messages is shown.
            Message = Strings.Lookup("Registration", _registrationService.Unregister() ? "Unregistered" : "Unable to unregister");
            NotifyOfPropertyChange(nameof(State));
        }

        public void Close()
        {
            OnCloseAction?.Invoke(false);
        }

        public void Exit()
        {
            OnCloseAction?.Invoke(true);
        }

        private bool CheckEmail()
        {
            if (!string.IsNullOrWhiteSpace(Email))
            {
                return true;
            }
            Message = Strings.Lookup("Registration", "Enter an email address");
            return false;
        }

        private void ShowResult(RegistrationService.ReturnCode result)
        {
            // Only the two listed codes have their own text; every other code is shown as
            // "Registration failed".
            Message = Strings.Lookup("Registration", result switch
            {
                RegistrationService.ReturnCode.registrationSuccess => "Registration successful",
                RegistrationService.ReturnCode.registrationWillBeSentViaMail => "The registration key will be sent by email",
                _ => "Registration failed"
            });
            NotifyOfPropertyChange(nameof(State));
        }
    }
}
