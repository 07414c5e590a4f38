/*
 * Presentation models that show third-party add-ons in the item tree, and that drive the upload of
 * one modification to the backend. A developer node builds a wrapper for each of its products, and
 * each product builds a PModModification for each of its modifications, only the first time Items
 * is read. Both node kinds turn optional logo XAML into a frozen icon, fall back to an inherited
 * icon, and report themselves as always included with a hidden, fixed checkbox.
 * PModUploadModification starts an upload-status query when it is created. UploadAsync then posts
 * the modification with the user's sources and email, and every state change is raised through
 * PropertyChanged for binding.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Jaltavia.EditVoicepack.BackendData.ModificationDistribution;
using Jaltavia.EditVoicepack.Client.Properties;
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    public class PModThirdPartyDeveloper : PModMyItem
    {
        private readonly ThirdPartyDeveloper thirdPartyDeveloper;
        private ImageSource icon;
        private ObservableCollection<PModMyItem> items;

        internal PModThirdPartyDeveloper(ThirdPartyDeveloper thirdPartyDeveloper, PModAddonGroup addonGroup) : base(addonGroup)
        {
            this.thirdPartyDeveloper = thirdPartyDeveloper;
        }

        public override string DisplayTitle => thirdPartyDeveloper.Name;

        public override ObservableCollection<PModMyItem> Items
        {
            get
            {
                // The children are created once, on the first read, and the same collection is
                // returned on every later read.
                if (items == null)
                {
                    items = new ObservableCollection<PModMyItem>();
                    foreach (var p in thirdPartyDeveloper.Products)
                    {
                        items.Add(new PModThirdPartyProduct(p, this));
                    }
                }
                return items;
            }
        }

        internal override PModMyItemSortOrder SortOrder => PModMyItemSortOrder.AddOns;

        public override ImageSource Icon
        {
            get
            {
                // Only an icon that parsed is cached; an empty LogoXaml skips parsing and the base
                // icon is used instead. The cast throws if the XAML root is not an ImageSource.
                if (icon == null && !String.IsNullOrEmpty(thirdPartyDeveloper.LogoXaml))
                {
                    icon = (ImageSource)XamlReader.Parse(thirdPartyDeveloper.LogoXaml);
                }
                if (icon == null) icon = base.Icon;
                // Freezing makes the image read-only so it can be shared across threads; the
                // fallback base icon is frozen here as well.
                if (icon != null) icon.Freeze();
                return icon;
            }
        }

        public override string IconResourceKey => "AddonIcon";

        public override Visibility CheckboxVisibility => Visibility.Hidden;

        public override bool IsIncluded => true;

        /// <summary>
        /// The checkbox always reads as checked and the setter ignores input, in line with
        /// IsIncluded being fixed at true.
        /// </summary>
        public override bool? CheckboxState { get => true; set { } }

        public override string Description
        {
            get => thirdPartyDeveloper.Description;
            set => base.Description = value;
        }
    }

    public class PModThirdPartyProduct : PModMyItem
    {
        private readonly ThirdPartyProduct thirdPartyProduct;
        private readonly PModMyItem parent;
        private ImageSource icon;
        private ObservableCollection<PModMyItem> items;

        internal PModThirdPartyProduct(ThirdPartyProduct thirdPartyProduct, PModMyItem parent) : base(parent)
        {
            this.thirdPartyProduct = thirdPartyProduct;
            this.parent = parent;
        }

        public override string DisplayTitle => thirdPartyProduct.Name;

        public override ImageSource Icon
        {
            get
            {
                if (icon == null && !String.IsNullOrEmpty(thirdPartyProduct.LogoXaml))
                {
                    icon = (ImageSource) System.Windows.Markup.XamlReader.Parse(thirdPartyProduct.LogoXaml);
                    if (icon != null) icon.Freeze();
                }
                // Falls back to the parent's icon, so a product with no logo of its own shows the
                // developer's logo or, if that is missing too, the developer's base icon.
                if (icon == null) icon = parent.Icon;
                return icon;
            }
        }

        internal override PModMyItemSortOrder SortOrder => PModMyItemSortOrder.AddOns;

        public override string IconResourceKey => "AddonIcon";

        public override ObservableCollection<PModMyItem> Items
        {
            get
            {
                if (items == null)
                {
                    items = new ObservableCollection<PModMyItem>();
                    foreach (var m in thirdPartyProduct.Modifications)
                    {
                        items.Add(new PModModification(m, this));
                    }
                }
                return items;
            }
        }

        public override Visibility CheckboxVisibility => Visibility.Hidden;
        public override bool IsIncluded => true;
        public override bool? CheckboxState { get => true; set { } }

        public override string Description
        {
            get => thirdPartyProduct.Description;
            set => base.Description = value;
        }
    }

    /// <summary>
    /// Backs the upload dialog for one modification: it holds the user's input, checks with the
    /// backend whether upload is allowed, and tracks the progress and errors of the upload.
    /// </summary>
    class PModUploadModification : INotifyPropertyChanged
    {
        private string emailAddress = null;
        private string sources = String.Empty;

        public PModUploadModification(PModModification modification)
        {
            // Upload stays disabled until the status query below reports that it is allowed.
            IsUploadEnabled = false;
            Modification = modification;
            // The status query is started without awaiting; it finishes later and raises
            // IsUploadEnabled or IsUploadDenied at that point.
            var task = CheckUploadAllowed();
            emailAddress = Settings.Default.UploadModificationEmail;
            // A saved email from an earlier upload comes first; the licensee's email is used only
            // when none was saved and a license is present.
            if (string.IsNullOrEmpty(emailAddress) && EditVoicepackLicense.Instance.IsLicensed)
            {
                emailAddress = EditVoicepackLicense.Instance.LicenseeEmail;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public PModModification Modification { get; private set; }
        public string UploadDeniedReason { get; private set; }
        public bool IsUploadDenied { get; private set; }

        public string Sources
        {
            get => sources ?? String.Empty;
            set
            {
                if(sources != value)
                {
                    sources = value;
                    OnPropertyChanged(nameof(Sources));
                    // AreSourcesEntered is derived from Sources, so bindings to it are told to
                    // re-read as well.
                    OnPropertyChanged(nameof(AreSourcesEntered));
                }
            }
        }

        /// <summary>
        /// At least ten characters are needed after trimming: "  abc  " trims to 3 and gives false,
        /// while "see forum thread" gives true.
        /// </summary>
        public bool AreSourcesEntered => Sources.Trim().Length >= 10;

        public string EmailAddress
        {
            get => emailAddress ?? String.Empty;
            set
            {
                emailAddress = (value == null ? string.Empty : value).Trim();
                OnPropertyChanged(nameof(EmailAddress));
                OnPropertyChanged(nameof(IsEmailAddressValid));
            }
        }

        public bool IsEmailAddressValid
        {
            get
            {
                try
                {
                    return EmailAddress == new System.Net.Mail.MailAddress(EmailAddress).Address;
                }
                catch (ArgumentException)
                {
                    return false;
                }
                catch (FormatException)
                {
                    return false;
                }
            }
        }

        public bool IsUploadEnabled { get; private set; }
        public string Error { get; private set; }
        public Exception Exception { get; private set; }

        public bool HasException => Exception != null;

        public bool IsCompleted { get; private set; }
        public bool IsUploading { get; private set; }
        public bool CanRetryUpload { get; private set; }

        public async Task UploadAsync()
        {
            try
            {
                // Clears the previous error and blocks a retry while this attempt runs.
                IsUploading = true;
                OnPropertyChanged(nameof(IsUploading));
                CanRetryUpload = false;
                OnPropertyChanged(nameof(CanRetryUpload));
                Error = null;
                Exception = null;
                OnPropertyChanged(nameof(Error));
                OnPropertyChanged(nameof(Exception));
                OnPropertyChanged(nameof(HasException));
                // The email is saved before posting, so it is kept for the next dialog even if the
                // upload then fails.
                Settings.Default.UploadModificationEmail = emailAddress;
                Settings.Default.Save();
                var modUpload = new ModificationUpload();
                modUpload.ClientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                modUpload.FullIdentifier = Modification.GetFullIdentifier();
                // The voice set identifier is sent in upper case.
                modUpload.VoiceSet = Modification.GvpContentIdentifier.ToString().ToUpperInvariant();
                modUpload.ModificationJson = Modification.GetModificationJson(true);
                modUpload.Sources = Sources;
                modUpload.EmailAddress = EmailAddress;
                await BackendConnection.PostAsync("/Modifications", modUpload);
                IsCompleted = true;
                OnPropertyChanged(nameof(IsCompleted));
            }
            catch(Exception ex)
            {
                // An HTTP 409 Conflict is replaced with a readable message about a duplicate
                // identifier; every other failure keeps its own message.
                if (ex is System.Web.HttpException httpException && httpException.GetHttpCode() == (int)System.Net.HttpStatusCode.Conflict)
                {
                    ex = new Exception("A modification with the same identifier has already been uploaded.");
                }
                Error = ex.Message;
                Exception = ex;
                OnPropertyChanged(nameof(Error));
                OnPropertyChanged(nameof(Exception));
                OnPropertyChanged(nameof(HasException));
                // Only a failed attempt enables a retry, and IsCompleted stays false in that case.
                CanRetryUpload = true;
                OnPropertyChanged(nameof(CanRetryUpload));
            }
            // Runs after both success and failure, because the catch above handles every
            // exception.
            IsUploading = false;
            OnPropertyChanged(nameof(IsUploading));
        }

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private async Task CheckUploadAllowed()
        {
            // The identifier is escaped as one path segment, so characters such as "/" cannot
            // split the URL.
            string url = "/UploadStatus/" + System.Uri.EscapeDataString(Modification.GetFullIdentifier());
            try
            {
                string denyReason = await BackendConnection.GetAsync<string>(url);

                // An empty or whitespace reply means upload is allowed; any other text is the
                // server's reason for refusing.
                if (String.IsNullOrWhiteSpace(denyReason))
                {
                    IsUploadEnabled = true;
                    OnPropertyChanged(nameof(IsUploadEnabled));
                }
                else
                {
                    UploadDeniedReason = denyReason;
                    OnPropertyChanged(nameof(UploadDeniedReason));
                    IsUploadDenied = true;
                    OnPropertyChanged(nameof(IsUploadDenied));
                }
            }
            catch(Exception ex)
            {
                // A failed query counts as a denial, so IsUploadEnabled stays false and the dialog
                // shows the error text as the reason.
                Error = ex.Message;
                OnPropertyChanged(nameof(Error));
                UploadDeniedReason = "An error occured: " + ex.Message;
                OnPropertyChanged(nameof(UploadDeniedReason));
                IsUploadDenied = true;
                OnPropertyChanged(nameof(IsUploadDenied));
            }
        }
    }
}
