/*
 * Models one entry of a search or lookup list for data binding. Each item holds a header, optional
 * details, the field it belongs to, and pinned and shortcut flags, and derives its images, font,
 * opacity and a visibility value from them. Both constructors set the data first and then resolve
 * a lookup icon through DataStructure from the document number, field name and header. Most
 * setters raise PropertyChanged so bound views refresh, while several getters ignore their backing
 * field and compute the value anew. An item whose header matches the resource NoneValue gets fixed
 * placeholder images and cannot be pinned.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using System.Collections.Generic;

namespace ZennoRa
{
    public class SearchDescription : INotifyPropertyChanged
    {
        #region Constructors

        /// <summary>
        /// Takes the header and details separately, and a null or empty header marks the item as a
        /// separator. No handler can be attached to PropertyChanged yet, so the property setters
        /// called here raise no events.
        /// </summary>
        public SearchDescription(int belongsToDocument, string srchHeader, string srchDesc, string fieldName, string relatedField, bool pinned, bool isShortcutItem, bool isActiveSelection = false)
        {
            this.belongsToDocument = belongsToDocument;

            this.SearchHeader = srchHeader;
            this.SearchDetails = srchDesc;
            // isNoneValue is fixed here from the initial header, whereas FavoriteImage and
            // IsPinned compare the current SearchHeader each time.
            isNoneValue = this.SearchHeader == ZennoRa.Resx.DalrodexResources.NoneValue;
            this.fieldName = fieldName;
            isPinned = pinned;
            relatedFieldValue = relatedField;
            isShortcutIemt = isShortcutItem;
            FontHeader = isShortcutIemt ? FontAttributes.Bold : FontAttributes.None;

            isSeperator = string.IsNullOrEmpty(srchHeader) ? true : false;


            isEditMode = true;
            favoriteImage = ImageSource.FromFile("favorite.png");
            this.isActiveSelection = isActiveSelection;

            // This call must come last, because the icon lookup reads belongsToDocument, fieldName
            // and SearchHeader.
            SetLookupIconImageSource();
        }

        public SearchDescription(int belongsToDocument, string srchCombination, string fieldName, string relatedField, bool pinned, bool isShortcutItem = false, bool isActiveSelection = false)
        {
            this.belongsToDocument = belongsToDocument;

            // Splits a combined string on the five-character " *-* " marker. For example, "Coffee
            // *-* Daily drink" gives sep 6, header "Coffee" and details "Daily drink" after
            // removing 6 + 5 characters. A marker at index 0, or no marker, leaves the whole
            // string as the header, and a null string throws here.
            int sep = srchCombination.IndexOf(" *-* ");
            this.SearchHeader = sep > 0 ? srchCombination.Remove(sep) : srchCombination;
            // Without a marker the details become three spaces rather than empty, so
            // DescriptionIsVisible still reports true.
            this.SearchDetails = sep > 0 ? srchCombination.Remove(0, sep + 5) : "   ";

            isNoneValue = this.SearchHeader == ZennoRa.Resx.DalrodexResources.NoneValue;
            this.fieldName = fieldName;
            isPinned = pinned;
            relatedFieldValue = relatedField;
            isShortcutIemt = isShortcutItem;
            FontHeader = isShortcutIemt ? FontAttributes.Bold : FontAttributes.None;

            // An empty combined string yields an empty header and therefore a separator item.
            isSeperator = string.IsNullOrEmpty(SearchHeader) ? true : false;


            isEditMode = true;
            favoriteImage = ImageSource.FromFile("favorite.png");
            this.isActiveSelection = isActiveSelection;

            SetLookupIconImageSource();
        }
        #endregion


        #region private fields

        private string searchHeader;
        private string searchDetails;
        private string fieldName;
        private string relatedFieldValue;
        private bool isPinned;
        private bool isShortcutIemt;
        private bool isSeperator;
        private bool underlineIsVisibel = true;
        private double imageOpacity;
        private FontAttributes fontHeader;
        private bool isEditMode;
        private ImageSource favoriteImage;
        private ImageSource lookupIconImage;
        private bool isActiveSelection;
        private int belongsToDocument;
        private bool isNoneValue;
        #endregion


        #region public properties

        /// <summary>
        /// Asks DataStructure for an icon id and then its file name. A null or empty file name
        /// leaves HaveLookupIcon false and the cached image null, which LookupIconImage replaces
        /// with a fallback.
        /// </summary>
        private void SetLookupIconImageSource()
        {
            string iconfile = DataStructure.GetLookupIconFilename(DataStructure.GetLookupIconId(belongsToDocument, fieldName, SearchHeader));
            HaveLookupIcon = string.IsNullOrEmpty(iconfile)?false:true;

            lookupIconImage = (!HaveLookupIcon) ? null : ImageSource.FromFile(iconfile);
        }
        public string SearchHeader
        {
            get { return searchHeader; }
            set 
            { 
                searchHeader = value;
                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("SearchHeader"));
                }
            }
        }

        
        public bool IsTemporaryItem { get; set; } = false;
        public bool HaveLookupIcon { get; set; }

        public string RelatedFieldValue
        {
            get { return relatedFieldValue; }
        }

        public bool IsCurrent
        {
            get { return isActiveSelection; }
        }

        /// <summary>
        /// The getter never reads favoriteImage. It picks the empty, favorite or favorite_selected
        /// image from the current header and pin state, so assigning this property mostly serves to
        /// raise the change notification.
        /// </summary>
        public ImageSource FavoriteImage
        {
            get
            {
                if (this.SearchHeader == ZennoRa.Resx.DalrodexResources.NoneValue)
                {
                    return ImageSource.FromFile("empty.png");
                }

                if (!this.IsPinned)
                {
                    return ImageSource.FromFile("favorite.png");
                }
                else
                {
                    return ImageSource.FromFile("favorite_selected.png");
                }
            }
            set 
            { 
                favoriteImage = value;
                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("FavoriteImage"));
                }
            }
        }
        public bool DescriptionIsVisible
        {
            get { return !string.IsNullOrEmpty(searchDetails); }
        }
        /// <summary>
        /// The NoneValue flag set at construction takes precedence over any cached icon. When no
        /// icon was resolved, the notdefined image is returned.
        /// </summary>
        public ImageSource LookupIconImage
        {
            get {
                if (isNoneValue)
                {
                    return ImageSource.FromFile("nonevalue.png");
                }
                return lookupIconImage == null? ImageSource.FromFile("notdefined.png"):lookupIconImage;
            }
            set 
            {
                lookupIconImage = value;
                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("LookupIconImage"));
                }
            }
        }
        /// <summary>
        /// These two properties raise no change notification, so bound views only see new values
        /// when they read them again.
        /// </summary>
        public bool UnderLineIsVisible
        {
            get { return underlineIsVisibel; }
            set { underlineIsVisibel = value; }

        }
        public bool IsSeperator
        {
            get { return isSeperator; }
            set { isSeperator = value; ; }
        }
        public bool IsEditMode
        {
            get { return isEditMode; }
            set
            {
                isEditMode = value;

                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("IsEditMode"));
                }
            }
        }
        public string SearchDetails
        {
            get { return searchDetails; }
            set 
            { 
                searchDetails = value;
                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("SearchDetails"));
                }
            }
        }
        public FontAttributes FontHeader
        {
            get { return fontHeader; }
            set 
            { 
                fontHeader = value;
                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("FontHeader"));
                }
            }
        }
        /// <summary>
        /// Opacity is 1 when pinned and 0.2 otherwise. The stored imageOpacity is never read, and
        /// the setter only broadcasts the change.
        /// </summary>
        public double ImageOpacity
        {
            get {
                return this.IsPinned ? 1 : .2;
            }
            set 
            { 
                imageOpacity = value;
                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ImageOpacity"));
                }
            }
        }
        /// <summary>
        /// For a NoneValue header the requested value is dropped and only the FavoriteImage
        /// notification fires. The setter raises no notification for IsPinned, ImageOpacity or
        /// ItemIsVisible itself.
        /// </summary>
        public bool IsPinned
        {
            get { return isPinned; }
            set
            {
                if (this.SearchHeader == ZennoRa.Resx.DalrodexResources.NoneValue)
                {
                    this.FavoriteImage = ImageSource.FromFile("empty.png");
                    return;
                }
                else
                {
                    isPinned = value;

                    if (isPinned)
                    {
                        this.FavoriteImage = ImageSource.FromFile("favorite_selected.png");
                    }
                    else
                    {
                        this.FavoriteImage = ImageSource.FromFile("favorite.png");
                    }
                }
            }
        }
        
        public string FieldName
        {
            get { return fieldName; }
            set { fieldName = value; }
        }
        /// <summary>
        /// Setting this also updates FontHeader, bold for shortcut items and normal otherwise, and
        /// that setter raises its own change notification.
        /// </summary>
        public bool IsShortcutItem
        {
            get { return isShortcutIemt; }
            set
            {
                isShortcutIemt = value;
                FontHeader = isShortcutIemt?FontAttributes.Bold:FontAttributes.None;
            }
        }
        /// <summary>
        /// The condition reduces to "not both shortcut and pinned": a pinned shortcut item gets 0,
        /// and every other item gets 60. The setter ignores its value and only notifies, so
        /// assigning anything makes bound views re-read it.
        /// </summary>
        public double ItemIsVisible
        {
            get { return (!isShortcutIemt && isPinned) || !isPinned ? 60:0; }
            set
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("ItemIsVisible"));
            }

        }
        #endregion


        // INotifyPropertyChanged Implemented
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
