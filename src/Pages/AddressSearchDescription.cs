/*
 * Holds one row of an address search list as a bindable model: header and detail text, flags for
 * home, pinned, typed-in and FromGoogle entries, and optional reference, geolocation and map URL
 * strings. The image and opacity getters are recomputed from these flags on every read rather than
 * taken from their backing fields. Setters of SearchHeader, SearchDetails, IsVisibleMode,
 * HomeImage, FavoriteImage and ImageOpacity raise PropertyChanged so bound views re-read them. The
 * plain flag setters (AddedByTyping, HomeAddress, IsSeperator, AddressIsSelected) raise nothing.
 */
using ZennoRa.Resx;
using System.ComponentModel;

namespace ZennoRa.Pages
{
    public class AddressSearchDescription : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fixed identifier compared with Id in the FavoriteImage getter; a row whose Id equals it
        /// shows setlocationonmap_lightblue.png instead of a favorite star.
        /// </summary>
        private Guid currentLocationId = Guid.Parse("64D05DBE-3019-461A-8C8D-BA6DE74C814F");
        private string searchHeader;
        private string searchDetails;
        private bool homeAddress;
        private bool isSeperator = false;
        private bool addedByTyping;

        private ImageSource homeImage;
        private ImageSource locationPinImage;
        private ImageSource favoriteImage;

        private bool isPinned;
        private bool isVisibleMode = false;

        /// <summary>
        /// Null or empty referenceId, geoLoc and url are stored as string.Empty, so these three
        /// properties never read as null after construction. A non-empty addressId starts the row
        /// with IsVisibleMode true, while Guid.Empty leaves it false.
        /// </summary>
        public AddressSearchDescription(Guid addressId, string srchHeader, string srchDesc, bool homeAddr, bool isTypingNew, bool pinned, bool fromGoogle = false,
            string referenceId = null, string geoLoc = null, string url = null)
        {
            searchHeader = srchHeader;
            searchDetails = srchDesc;
            homeAddress = homeAddr;
            addedByTyping = isTypingNew;
            // Goes through the HomeImage setter, which raises PropertyChanged; no handler can be
            // attached yet while the constructor runs.
            SetHomeImage(homeAddress);
            Id = addressId;
            if (addressId != Guid.Empty)
                isVisibleMode = true;
            isPinned = pinned;
            FromGoogle = fromGoogle;
            // Returned by the HomeImage getter for FromGoogle rows, overriding whatever
            // SetHomeImage stored.
            locationPinImage = ImageSource.FromFile("locationpin.png");
            GoogleReferenceId = string.IsNullOrEmpty(referenceId) ? string.Empty : referenceId;
            GeoLocation = string.IsNullOrEmpty(geoLoc) ? string.Empty : geoLoc;
            MapUrl = string.IsNullOrEmpty(url) ? string.Empty : url;
        }

        public bool AddressIsSelected { get; set; } = false;

        public Guid Id { get; set; }

        public string GoogleReferenceId { get; set; }

        public string GeoLocation { get; set; }

        public string MapUrl { get; set; }

        public bool FromGoogle { get; set; }


        public void SetHomeImage(bool isHomeImage)
        {
            if (isHomeImage)
                HomeImage = ImageSource.FromFile("homeaddress_darkblue.png");
            else
                HomeImage = ImageSource.FromFile("empty.png");
        }

        /// <summary>
        /// Computed on each read: white while AddressIsSelected is false,
        /// HelperConstants.SelectedRowColor once it is true.
        /// </summary>
        public Color AddressBackgroundColor
        {
            get
            {
                if (!AddressIsSelected)
                    return Colors.White;
                else
                    return HelperConstants.SelectedRowColor;
            }
        }


        public bool Pinned
        {
            get { return isPinned; }
            set
            {
                // Rows whose header equals the NoneValue resource, or that are FromGoogle, cannot
                // be pinned. The new value is dropped, isPinned keeps its old state, and only a
                // FavoriteImage change is raised.
                if (SearchHeader == DalrodexResources.NoneValue || FromGoogle)
                {
                    FavoriteImage = ImageSource.FromFile("empty.png");
                    return;
                }

                isPinned = value;
                if (isPinned)
                    FavoriteImage = ImageSource.FromFile("favorite_selected.png");
                else
                    FavoriteImage = ImageSource.FromFile("favorite.png");
            }
        }

        public ImageSource FavoriteImage
        {
            get
            {
                // Precedence is home row first (HomeImage, which is itself the pin image for
                // FromGoogle rows), then the fixed-Id row, then NoneValue or FromGoogle rows with
                // the empty image. Only the remaining rows reflect isPinned.
                if (HomeAddress)
                    return HomeImage;
                if (Id == currentLocationId)
                    return ImageSource.FromFile("setlocationonmap_lightblue.png");

                if (SearchHeader == DalrodexResources.NoneValue || FromGoogle)
                    return ImageSource.FromFile("empty.png");

                if (!isPinned)
                    return ImageSource.FromFile("favorite.png");
                else
                    return ImageSource.FromFile("favorite_selected.png");
            }
            // The getter does not read favoriteImage, so after this change notice bindings receive
            // the image computed from the row's state.
            set
            {
                favoriteImage = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(FavoriteImage)));
            }
        }

        public bool IsVisibleMode
        {
            get { return isVisibleMode; }
            set
            {
                isVisibleMode = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsVisibleMode)));
            }
        }

        public bool AddedByTyping
        {
            get { return addedByTyping; }
            set { addedByTyping = value; }
        }

        public bool HomeAddress
        {
            get { return homeAddress; }
            set { homeAddress = value; }
        }

        /// <summary>
        /// Unpinned rows give 0.2 and pinned rows 1.0. The setter ignores its value and only raises
        /// PropertyChanged, so a binding re-reads this computed opacity.
        /// </summary>
        public double ImageOpacity
        {
            get
            {
                if (!isPinned)
                    return 0.2;
                else
                    return 1.0;
            }
            set
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ImageOpacity)));
            }
        }

        public string SearchHeader
        {
            get { return searchHeader; }
            set
            {
                searchHeader = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(SearchHeader)));
            }
        }

        public ImageSource HomeImage
        {
            get
            {
                // FromGoogle rows always show the location pin, whatever SetHomeImage chose.
                if (FromGoogle)
                    return locationPinImage;
                else
                    return homeImage;
            }
            set
            {
                homeImage = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(HomeImage)));
            }
        }

        public bool IsSeperator
        {
            get { return isSeperator; }
            set { isSeperator = value; }
        }

        public string SearchDetails
        {
            get { return searchDetails; }
            set
            {
                searchDetails = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(SearchDetails)));
            }
        }
    }
}
