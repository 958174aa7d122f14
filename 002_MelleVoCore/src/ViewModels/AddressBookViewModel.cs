/*
 * Keeps a small address book of named addresses for the UI. The constructor loads the list from a
 * JSON file in the app data folder, or seeds a single default entry when no file exists. Add and
 * delete edit the observable list, raise HasAddresses, then rewrite the whole file. A file that
 * fails to load is copied aside on the next save. Send-to passes an address on through a static
 * field and two static events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using MelleVo.Core.Services;

namespace MelleVo.Core.ViewModels
{
    /// <summary>
    /// One book entry, stored as a JSON object whose keys are these property names. The
    /// empty-string initializers mean a key missing from the file loads as "" rather than null.
    /// </summary>
    public class SavedAddress
    {
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        public string Description { get; set; } = "";
    }

    public class AddressBookViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds JSON text despite the .dat extension; it is fixed in the constructor and every
        /// read and write uses it.
        /// </summary>
        private readonly string _addressBookPath;
        private readonly LanguageService _languageService = LanguageService.Instance;
        private bool _isAddDialogVisible;
        private string _newAddressName = "";
        private string _newAddress = "";
        private string _addError = null!;
        private string _newAddressNotes = "";
        /// <summary>
        /// Set when reading or parsing the file throws. The next SaveAddresses uses it once to keep
        /// the unreadable file before overwriting it.
        /// </summary>
        private bool _loadFailed;

        public ObservableCollection<SavedAddress> Addresses { get; } = new();
        /// <summary>
        /// Computed, so adding to or removing from Addresses does not announce it; each change to
        /// the list must raise it by hand.
        /// </summary>
        public bool HasAddresses => Addresses.Count > 0;
        /// <summary>
        /// These events are static, so every handler attached stays referenced until it is removed,
        /// and each instance of this view model raises the same events.
        /// </summary>
        public static event Action<string>? OnSendToAddress;
        public static event Action? OnNavigateToSend;

        public bool IsAddDialogVisible
        {
            get => _isAddDialogVisible;
            set => SetProperty(ref _isAddDialogVisible, value);
        }

        public string NewAddressName
        {
            get => _newAddressName;
            set => SetProperty(ref _newAddressName, value);
        }

        public string NewAddress
        {
            get => _newAddress;
            set 
            { 
                // The error is cleared only when SetProperty reports that the value really
                // changed.
                if (SetProperty(ref _newAddress, value))
                {
                    AddError = null!; // Clear error when address changes
                }
            }
        }

        public string NewAddressNotes
        {
            get => _newAddressNotes;
            set => SetProperty(ref _newAddressNotes, value);
        }

        public ICommand ShowAddDialogCommand { get; }
        public ICommand CancelAddCommand { get; }
        public ICommand ConfirmAddCommand { get; }
        public ICommand SendToCommand { get; }
        public ICommand DeleteCommand { get; }

        // Localized properties
        public string LocalizedSavedAddresses => _languageService.Get("saved_addresses");
        public string LocalizedAddAddress => _languageService.Get("add_address");
        public string LocalizedNoAddressesSaved => _languageService.Get("no_addresses_saved");
        public string LocalizedAddFrequentlyUsed => _languageService.Get("add_frequently_used");
        public string LocalizedAddNewAddress => _languageService.Get("add_new_address");
        public string LocalizedName => _languageService.Get("name");
        public string LocalizedMellevoAddress => _languageService.Get("mellevo_address");
        public string LocalizedNotes => _languageService.Get("notes_optional");
        public string LocalizedCancel => _languageService.Get("cancel");
        public string LocalizedSendTo => _languageService.Get("send_to");
        public string LocalizedDelete => _languageService.Get("delete");

        public AddressBookViewModel()
        {
            _addressBookPath = Path.Combine(
                CrossPlatformFileSystemService.Instance.GetAppDataPath(),
                "addressbook.dat");

            ShowAddDialogCommand = new RelayCommand(ShowAddDialog);
            CancelAddCommand = new RelayCommand(CancelAdd);
            ConfirmAddCommand = new RelayCommand(ConfirmAdd);
            SendToCommand = new RelayCommand<SavedAddress>(SendTo);
            DeleteCommand = new RelayCommand<SavedAddress>(Delete);

            // The language argument is ignored; any change simply re-announces every localized
            // label.
            _languageService.OnLanguageChanged += (_) => RefreshLocalizedStrings();

            LoadAddresses();

            // Notify that HasAddresses might have changed after loading
            OnPropertyChanged(nameof(HasAddresses));
        }

        private void LoadAddresses()
        {
            try
            {
                if (File.Exists(_addressBookPath))
                {
                    var json = File.ReadAllText(_addressBookPath);
                    // A file holding the JSON literal null deserializes to null and leaves the
                    // list empty without setting _loadFailed.
                    var addresses = JsonSerializer.Deserialize<List<SavedAddress>>(json);
                    if (addresses != null)
                    {
                        Addresses.Clear();
                        foreach (var auto in addresses)
                        {
                            Addresses.Add(auto);
                        }
                        Console.WriteLine($"[ADDRESSBOOK] Loaded {Addresses.Count} addresses from {_addressBookPath}");
                    }
                }
                else
                {
                    // Add genesis address by default and save it
                    Addresses.Add(new SavedAddress
                    {
                        Name = "Genesis",
                        Address = "SX1BgBAxQE4VuZoGnEUV8LH35JFwT12oNrf",
                        Description = "Genesis wallet address"
                    });
                    SaveAddresses();
                    Console.WriteLine("[ADDRESSBOOK] Created new address book with Genesis address");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ADDRESSBOOK] Error loading addresses: {ex.Message}");
                _loadFailed = true;
                
                // A read or parse failure leaves the file untouched; the next add or delete copies
                // it to addressbook.dat.unreadable before writing the current list.
                if (Addresses.Count == 0)
                {
                    // Here the default entry stays in memory only, so the unreadable file is not
                    // overwritten until the user adds or deletes.
                    Addresses.Add(new SavedAddress
                    {
                        Name = "Genesis",
                        Address = "SX1BgBAxQE4VuZoGnEUV8LH35JFwT12oNrf",
                        Description = "Genesis wallet address"
                    });
                }
            }
        }

        private void SaveAddresses()
        {
            try
            {
                // The file that could not be read is kept aside rather than overwritten by the list
                // shown, so the addresses it holds are not lost.
                if (_loadFailed && File.Exists(_addressBookPath))
                    File.Copy(_addressBookPath, _addressBookPath + ".unreadable", true);
                // Cleared only after the copy succeeds, so later saves overwrite just the main
                // file. If the copy throws, the catch skips this line and the next save tries the
                // copy again.
                _loadFailed = false;
                var directory = Path.GetDirectoryName(_addressBookPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                // Takes a snapshot of the list so the JSON matches the entries at this moment; the
                // file is fully rewritten each time.
                var addresses = Addresses.ToList();
                var json = JsonSerializer.Serialize(addresses, new JsonSerializerOptions 
                { 
                    WriteIndented = true 
                });
                File.WriteAllText(_addressBookPath, json);
                Console.WriteLine($"[ADDRESSBOOK] Saved {Addresses.Count} addresses to {_addressBookPath}");
            }
            catch (Exception ex)
            {
                // Failures are only logged. The edit stays in memory and is lost on restart unless
                // a later save succeeds.
                Console.WriteLine($"[ADDRESSBOOK] Error saving addresses: {ex.Message}");
            }
        }

        private void ShowAddDialog()
        {
            NewAddressName = "";
            NewAddress = "";
            // Needed even though setting NewAddress clears the error: if NewAddress is already "",
            // SetProperty reports no change and an old error would stay visible.
            AddError = null!;
            NewAddressNotes = "";
            IsAddDialogVisible = true;
        }

        private void CancelAdd()
        {
            IsAddDialogVisible = false;
        }

        public string AddError
        {
            get => _addError;
            private set
            {
                // HasAddError is computed from _addError, so it is re-announced whenever the
                // message changes.
                if (SetProperty(ref _addError, value))
                {
                    OnPropertyChanged(nameof(HasAddError));
                }
            }
        }

        public bool HasAddError => !string.IsNullOrEmpty(_addError);

        /// <summary>
        /// Checks run in a fixed order: name, then address format, then duplicates. The first
        /// failure sets AddError and returns with the dialog still open.
        /// </summary>
        private void ConfirmAdd()
        {
            AddError = null!;

            if (string.IsNullOrWhiteSpace(NewAddressName))
            {
                AddError = "Give this address a name";
                return;
            }

            // A non-null result is the message shown to the user. The untrimmed input is passed
            // in, while the duplicate check and the stored value use the trimmed form.
            var validationError = Helpers.IxlazaAddress.Validate(NewAddress);
            if (validationError != null)
            {
                AddError = validationError;
                return;
            }

            var normalized = NewAddress.Trim();
            foreach (var existing in Addresses)
            {
                // Ordinal and exact, so addresses that differ only in letter case count as
                // different entries. For example, a stored "abc" blocks "abc " once trimming gives
                // "abc", if validation accepts the spaces.
                if (string.Equals(existing.Address, normalized, StringComparison.Ordinal))
                {
                    AddError = "Already saved as \"" + existing.Name + "\"";
                    return;
                }
            }

            // The name is trimmed but the notes are stored exactly as typed.
            Addresses.Add(new SavedAddress
            {
                Name = NewAddressName.Trim(),
                Address = normalized,
                Description = NewAddressNotes
            });

            OnPropertyChanged(nameof(HasAddresses));
            SaveAddresses();
            IsAddDialogVisible = false;
        }

        private void SendTo(SavedAddress? address)
        {
            // A null parameter from the command binding does nothing.
            if (address == null) return;
            
            // Set the pending address in SendViewModel
            SendViewModel.PendingRecipientAddress = address.Address;
            
            // Invoke event to navigate and populate
            OnSendToAddress?.Invoke(address.Address);
            // Handlers of OnSendToAddress run before navigation is requested.
            OnNavigateToSend?.Invoke();
        }

        private void Delete(SavedAddress? address)
        {
            if (address != null)
            {
                // SavedAddress does not override Equals, so this removes the exact instance bound
                // to the row. An entry with the same text but a different instance would not
                // match.
                Addresses.Remove(address);
                OnPropertyChanged(nameof(HasAddresses));
                SaveAddresses();
            }
        }

        /// <summary>
        /// Must list every Localized property; a new label left out here will not update when the
        /// language changes.
        /// </summary>
        private void RefreshLocalizedStrings()
        {
            OnPropertyChanged(nameof(LocalizedSavedAddresses));
            OnPropertyChanged(nameof(LocalizedAddAddress));
            OnPropertyChanged(nameof(LocalizedNoAddressesSaved));
            OnPropertyChanged(nameof(LocalizedAddFrequentlyUsed));
            OnPropertyChanged(nameof(LocalizedAddNewAddress));
            OnPropertyChanged(nameof(LocalizedName));
            OnPropertyChanged(nameof(LocalizedMellevoAddress));
            OnPropertyChanged(nameof(LocalizedNotes));
            OnPropertyChanged(nameof(LocalizedCancel));
            OnPropertyChanged(nameof(LocalizedSendTo));
            OnPropertyChanged(nameof(LocalizedDelete));
        }
    }
}
