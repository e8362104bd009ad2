/*
 * Two bindable view models for a session and image management screen. SessionType receives its
 * state, progress, order count, action flags and info text through the short overridden properties
 * (st, pr, or, ac, nf), which Newtonsoft.Json fills through the parameterless constructor and
 * setters. Each real change is stored in a backing field and raises PropertyChanged for the
 * display properties computed from that value: state texts, progress, download links, permission
 * flags and the state image. ImageType is built once per image with fixed display values and
 * raises change notification only for Checkout. Its Preview and Thumb URLs combine
 * MainPage.SERVERURL, the owning PageImages GUID and a file name derived from the index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using VGRecoveryServer.Common;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace GarraLin
{
    /// <summary>
    /// Diese Klasse wird auf Basis der ResponseTypeSessions-Klasse (in Common) serialisiert abgeliefert
    /// Grund der Ableitung von INotifyPropertyChanged: Anzeige der geloggten INFoInfo soll sich aktualisieren, wenn in letztgenanntem Property etwas hinzugeschrieben wird.
    /// </summary>
    public class SessionType : ResponseTypeSessions, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name; the null-conditional invoke makes this a
        /// no-op while no binding has subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Json.NET calls this constructor and then assigns through the property setters below, so
        /// deserialized values pass through the change checks.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public SessionType() // erforderlich für serialisierung
        {
        }

        private EnumState? _state;
        public override EnumState? st
        {
            get
            {
                return _state;
            }

            set
            {
                // Nullable comparison treats null equal to null, so reassigning the same value
                // raises nothing. Only the derived names are raised, and they must match those
                // property names exactly because they are plain strings.
                if (value != _state)
                {
                    _state = value;
                    OnPropertyChanged("StateText");
                    OnPropertyChanged("StateSubText");
                    OnPropertyChanged("SessionImage");
                }
            }
        }

        private int? _progress;
        public override int? pr
        {
            get
            {
                return _progress;
            }

            set
            {
                // Progress drives three derived properties, which are recomputed by bindings after
                // these notifications.
                if (value != _progress)
                {
                    _progress = value;
                    OnPropertyChanged("ProgressIndeterminate");
                    OnPropertyChanged("ProgressValue");
                    OnPropertyChanged("ProgressVisible");

                }
            }
        }
        private int? _orders;
        public override int? or
        {
            get
            {
                return _orders;
            }

            set
            {
                // Order count drives whether the download list is shown and how many links it
                // holds.
                if (value != _orders)
                {
                    _orders = value;
                    OnPropertyChanged("DownloadsVisible");
                    OnPropertyChanged("Downloads");
                }
            }
        }

        private int? _actions;
        public override int? ac
        {
            get
            {
                return _actions;
            }

            set
            {
                // ac is a bit set of allowed actions, so any change can flip any of the six Allow
                // flags.
                if (value != _actions)
                {
                    _actions = value;
                    OnPropertyChanged("AllowStart");
                    OnPropertyChanged("AllowEdit");
                    OnPropertyChanged("AllowClone");
                    OnPropertyChanged("AllowView");
                    OnPropertyChanged("AllowDelete");
                    OnPropertyChanged("AllowPurchase");
                }
            }
        }

        private string _inf;
        public override string nf
        {
            get
            {
                return _inf;
            }

            set
            {
                // nf is the only setter here that raises its own property name rather than derived
                // ones.
                if (value != _inf)
                {
                    _inf = value;
                    OnPropertyChanged("nf");
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string StateText
        {
            // For example, st = FINISHED looks up the key STATE_FINISHED in the application
            // resources for the current resource culture.
            get { return res.ApplicationResource.ResourceManager.GetString("STATE_" + st.ToString(), res.ApplicationResource.Culture); }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string StateSubText
        {
            get { return res.ApplicationResource.ResourceManager.GetString("STATESUB_" + st.ToString(), res.ApplicationResource.Culture); }
        }

        private double? _fontsize;
        [Newtonsoft.Json.JsonIgnore]
        public double FontSize
        {
            get
            {
                // Computed on first read and cached, at 80% of the platform's default label size.
                if (_fontsize == null)
                {
                    _fontsize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) * 0.8;
                }
                return (double)_fontsize;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public FontAttributes FontAttributes
        {
            get
            {
                return FontAttributes.Italic;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public bool DownloadsVisible { get => or > 0; }

        [Newtonsoft.Json.JsonIgnore]
        public List<DownloadLink> Downloads {
            get 
            {
                // A null or also yields an empty list, because the loop condition i <= null is
                // false. For or = 3 the loop creates links 1, 2 and 3, all for the same gd.
                if (or == 0)
                {
                    return new List<DownloadLink>();
                }
                var lst = new List<DownloadLink>();
                for (int i = 1; i <= or; i++)
                {
                    lst.Add(new DownloadLink(this.gd, i));
                }
                return  lst;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public bool ProgressIndeterminate { get => pr == -1; }

        /// <summary>
        /// The bar shows for -1 and any non-negative value; null or values below -1 hide it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool ProgressVisible { get => pr >= -1; }

        [Newtonsoft.Json.JsonIgnore]
        public double ProgressValue
        {
            get
            {
                // pr is scaled by 10000, so pr = 2500 gives 0.25. Zero, -1 and null all give 0.
                if (pr > 0)
                {
                    return (double)(pr / 10000.0);
                }
                return 0;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public bool AllowStart { get => (ac & (int)ResponseTypeSessionActions.START) > 0; }
        [Newtonsoft.Json.JsonIgnore]
        public bool AllowEdit { get => (ac & (int)ResponseTypeSessionActions.EDIT) > 0; }
        [Newtonsoft.Json.JsonIgnore]
        public bool AllowClone { get => (ac & (int)ResponseTypeSessionActions.CLONE) > 0; }
        [Newtonsoft.Json.JsonIgnore]
        public bool AllowView { get => (ac & (int)ResponseTypeSessionActions.VIEW) > 0; }
        [Newtonsoft.Json.JsonIgnore]
        public bool AllowDelete { get => (ac & (int)ResponseTypeSessionActions.DELETE) > 0; }
        [Newtonsoft.Json.JsonIgnore]
        public bool AllowPurchase { get => (ac & (int)ResponseTypeSessionActions.PURCHASE) > 0; }

        [Newtonsoft.Json.JsonIgnore]
        public EnumState SessionImage
        {
            get
            {
               
                // Several states share one image. LOAD and LOADPATTERN show as LOAD, while
                // STARTED, PACKING and PREPARED show as PREPARED.
                if (st == EnumState.WAIT)
                {
                    return EnumState.WAIT;
                }
                else if (st == EnumState.EMPTY)
                {
                    return EnumState.EMPTY;
                }
                else if (st == EnumState.INIT)
                {
                    return EnumState.INIT;
                }
                else if (st == EnumState.LOAD || st == EnumState.LOADPATTERN)
                {
                    return EnumState.LOAD;
                }
                else if (st == EnumState.STARTED || st == EnumState.PACKING || st == EnumState.PREPARED)
                {
                    return EnumState.PREPARED;
                }
                else if (st == EnumState.FINISHED || st == EnumState.INVALIDPATTERN)
                {
                    // FINISHED and INVALIDPATTERN each keep their own image.
                    return st.Value;
                }
                else
                {
                    // Null and any state not listed above fall back to the PREPARED image.
                    return EnumState.PREPARED;
                }
            }
        }
    }

    /// <summary>
    /// Der Typ dient der Verwaltungsoberfläche zur Anzeige der Status und Actions der Images unter den Sessions
    /// </summary>
    public class ImageType : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private PageImages pageImages;
        public int Index;

        public int Heigth { get; }

        public string Resolution { get; }

        public bool IsIncomplete { get; }

        public string Completeness { get; }

        private CheckoutState checkout;

        public object ResolutionColor { get; }

        /// <summary>
        /// Values are fixed at construction; only Checkout can change later. For completeness = 75,
        /// IsIncomplete is true and Completeness is "75%"; at 100 or more Completeness stays null.
        /// Thumbnails get a red resolution color.
        /// </summary>
        public ImageType(PageImages pageImages, int group, int index, CheckoutState checkout, bool isThumbnail, int completeness, string resolutions, int height) 
        {
            this.pageImages = pageImages;
            this.Index = index;
            this.checkout = checkout;
            this.Resolution = resolutions;
            this.ResolutionColor = (!isThumbnail) ? Color.Default : Color.Red;
            this.IsIncomplete = completeness < 100;
            this.Heigth = height;
            if(completeness < 100) 
            {
                this.Completeness = completeness + "%";
            }
        }

        public CheckoutState Checkout { 
            set 
            {
                // Notifies only on an actual change, keeping the binding quiet on repeated
                // assignments.
                if (checkout != value)
                {
                    checkout = value;
                    OnPropertyChanged(nameof(Checkout));
                }
            }
            get 
            {
                return checkout;
            }
        }

        public string Preview
        {
            get
            {
                // The file name comes from the image index, so Preview and Thumb for one image
                // differ only in the previews/ or thumbs/ segment.
                return MainPage.SERVERURL + "previews/" + pageImages.GUID + "/" + VGRSCommonUtils.GetFileNameOutOfIndex(Index);
            }
        }

        public string Thumb
        {
            get
            {
                return MainPage.SERVERURL + "thumbs/" + pageImages.GUID + "/" + VGRSCommonUtils.GetFileNameOutOfIndex(Index);
            }
        }

        public double FontSize
        {
            get
            {
                // Unlike SessionType, this is recomputed on each read, at 70% of the default label
                // size.
                return Device.GetNamedSize(NamedSize.Default, typeof(Label)) * 0.7;
            }
        }
    }
}
