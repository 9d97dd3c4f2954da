/*
 * Shows a map page whose behaviour is set by MapInteractionType before it appears: picking a
 * position under a centre marker, choosing an existing site for a lift-and-shift, or showing
 * deployments or all sites as pins. OnAppearing centres the map on CenterPosition, loads recent
 * scanned deployments for the site modes and calls one Init method. The site modes load sites on a
 * background thread, then refresh them when the visible region changes. Each refresh runs
 * GetSitesWithinRadius, AddAppDeploymentsToListOfSites and DisplayLocalSites in that order,
 * sharing listOfLocalSites, CenterPosition and the region. Results go back to the caller through
 * the OnPositionSelected, OnSiteSelected and OnMapPageCancelled callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Plugin.Geolocator.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;
using Pin = Xamarin.Forms.Maps.Pin;
using PinType = Xamarin.Forms.Maps.PinType;
using GeoInstallerX.Helpers;
using GeoInstallerX.Models;

namespace GeoInstallerX
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageMap : ContentPage
    {
        /// <summary>
        /// Radius in metres used when centring on a single position, and the smallest radius
        /// ZoomToAllPins will use.
        /// </summary>
        internal const int REDUCED_RADIUS = 150;
        /// <summary>
        /// Radius in metres for the first view in the two show-all modes.
        /// </summary>
        private const int LARGE_RADIUS = 500;
        /// <summary>
        /// Sentinels outside any real latitude or longitude, so ZoomToAllPins can tell whether any
        /// pin moved its bounds.
        /// </summary>
        private const int MAX_LAT_LONG = 1000;
        private const int MIN_LAT_LONG = -1000;

        /// <summary>
        /// Static, so callers fill it through AddNewPin before the page is shown; the
        /// all-deployments mode draws it, and the single-deployment mode clears and refills it.
        /// </summary>
        public static List<Pin> ListOfDatabaseItems { get; set; } = new List<Pin>();

        private readonly ToolbarItem toolbarSitesShow;
        private readonly ToolbarItem toolbarMapType;

        /// <summary>
        /// Sites near the current centre, replaced by GetSitesWithinRadius and extended by
        /// AddAppDeploymentsToListOfSites; DisplayLocalSites draws a copy of it.
        /// </summary>
        private IList<SiteDetails> listOfLocalSites = new List<SiteDetails>();
        /// <summary>
        /// Last region this page moved to; used whenever MapView.VisibleRegion is still null.
        /// </summary>
        private Xamarin.Forms.Maps.MapSpan currentRegion;
        /// <summary>
        /// Set only in the show-all-sites mode; switches pins to marker taps with an address panel
        /// and turns on the quiet-site check.
        /// </summary>
        private bool showingAllSites;
        /// <summary>
        /// Debounce timer for region changes on platforms other than iOS.
        /// </summary>
        private Timer pinRefreshTimer;
        private readonly object refreshLock = new object();
        /// <summary>
        /// Every site read from the local table; when it is null or empty, nearby sites come from
        /// the server instead.
        /// </summary>
        private List<SiteDetails> allSites;
        /// <summary>
        /// Scanned deployments made since the last server sync; null in modes that do not load
        /// them, which makes AddAppDeploymentsToListOfSites do nothing.
        /// </summary>
        private List<LoggerInfo> recentDbDeployments;

        public string MapDescription { get; set; } = string.Empty;
        public InteractionType MapInteractionType { get; set; } = InteractionType.UNKNOWN;

        public Xamarin.Forms.Maps.Position CenterPosition { get; set; }
        public Action OnMapPageCancelled { get; set; }
        public Action<double, double> OnPositionSelected { get; set; }

        public Action<SiteDetails> OnSiteSelected { get; set; }

        public Pin SinglePinShow { get; set; }

        /// <summary>
        /// Full address of the last tapped marker, copied by CopyAddressToClipboard; empty until a
        /// marker is tapped.
        /// </summary>
        private string chosenSiteAddress = string.Empty;

        /// <summary>
        /// newCoordinatesAssignable keeps the set-position toolbar item and allowSiteSelection
        /// shows the create-site button. The refresh-sites item is built here but only added in
        /// lift-and-shift mode.
        /// </summary>
        public PageMap(bool newCoordinatesAssignable = false, bool allowSiteSelection = false)
        {
            InitializeComponent();

            // A custom tile template is set only when developer tools are on; otherwise it is
            // empty.
            MapView.MapTileTemplate = Settings.ShowDevToolsSettings ? "https://api.tiles.mapbox.com/v4/mapbox.pirates/{z}/{x}/{y}@2x.jpg90?access_token=YOUR_MAPBOX_ACCESS_TOKEN" : string.Empty;

            if (!newCoordinatesAssignable)
            {
                ToolbarItems.Remove(ToolbarSet);
            }

            toolbarSitesShow = new ToolbarItem(TranslatedText.mapToolbarRefreshSites, string.Empty, OnShowSites, ToolbarItemOrder.Secondary);
            toolbarMapType = new ToolbarItem(TranslatedText.mapToolbarMapType, string.Empty, OnMapTypeSelect, ToolbarItemOrder.Secondary);
            ToolbarItems.Add(toolbarMapType);

            ButtonCreateSite.IsVisible = allowSiteSelection;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A zero latitude or longitude counts as no position, and the map keeps its region.
            if (CenterPosition != null && CenterPosition.Latitude != 0 && CenterPosition.Longitude != 0)
            {
                int semiRadius = (MapInteractionType == InteractionType.SHOW_ALL_DEPLOYMENTS || MapInteractionType == InteractionType.SHOW_ALL_SITES) ? LARGE_RADIUS : REDUCED_RADIUS;
                currentRegion = Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(CenterPosition, Xamarin.Forms.Maps.Distance.FromMeters(semiRadius));
                MapView.MoveToRegion(currentRegion);
            }

            // Recent deployments are only loaded for the modes that draw sites.
            if (MapInteractionType != InteractionType.NEW_INSTALLATION_POSITION_SET && MapInteractionType != InteractionType.SHOW_SINGLE_DEPLOYMENT)
            {
                List<LoggerInfo> scannedDeployments = LibrarySQLiteDatabase.GetLoggersFromTable("ScannedLoggers", Credentials.installAccountNameId);
                int lastSyncTime = Settings.TimeOfLastServerSync;

                // Keeps deployments whose local-time stamp is at or after the last sync, so
                // installs not yet on the server still show.
                recentDbDeployments = scannedDeployments.Where(deployment => ClassSharedCode.GetUtcTimestampAsLocal(deployment.PosixTime) >= lastSyncTime).ToList();
            }

            // UNKNOWN matches no case, leaving only the centring above.
            switch (MapInteractionType)
            {
                case InteractionType.NEW_INSTALLATION_POSITION_SET:
                    InitNewInstall();
                    break;

                case InteractionType.LIFT_SHIFT_SITE_POSITION_SET:
                    InitLiftAndShift();
                    break;

                case InteractionType.SHOW_ALL_DEPLOYMENTS:
                    InitAllDeployments();
                    break;

                case InteractionType.SHOW_SINGLE_DEPLOYMENT:
                    InitSingleDeployment();
                    break;

                case InteractionType.SHOW_ALL_SITES:
                    InitShowAll();
                    break;
            }
        }

        private void InitNewInstall()
        {
            MapPageDescription.Text = TranslatedText.mapDescriptionPosition;

            // The fixed centre marker is the chosen spot, so no pins or key are drawn.
            MapMarker.IsVisible = true;
            MapView.Pins.Clear();
            MapView.ExtendedPins.Clear();
            ViewMapKey.IsVisible = false;
        }

        private void InitLiftAndShift()
        {
            MapPageDescription.Text = TranslatedText.mapDescriptionSiteSelection;
            MapMarker.IsVisible = true;
            ViewMapKey.IsVisible = true;

            ToolbarItems.Remove(ToolbarSet);
            ToolbarItems.Add(toolbarSitesShow);

            // Loading runs off the UI thread after a 500 ms pause, and DisplayLocalSites posts the
            // pin changes back to the main thread. The region handler is attached only after this
            // first load, so region changes do not trigger refreshes before allSites is filled.
            new Thread(() =>
            {
                Thread.Sleep(500);
                ShowLoadingDialog(TranslatedText.mapDialogLoadingClosestSites);

                allSites = LibrarySQLiteDatabase.GetItemsFromTable<SiteDetails>("DatabaseLoggers");

                GetSitesWithinRadius();
                AddAppDeploymentsToListOfSites();
                DisplayLocalSites(false);

                MapView.PropertyChanged += MapView_OnPropertyChanged;

                Dialogs.DismissLoadingDialog();
            }).Start();
        }

        private void InitAllDeployments()
        {
            MapPageDescription.Text = TranslatedText.mapDescriptionDatabaseItems;
            MapMarker.IsVisible = false;
            ViewMapKey.IsVisible = true;
            ToolbarItems.Remove(ToolbarSet);

            MapView.Pins.Clear();
            MapView.ExtendedPins.Clear();

            // Pins come from the static list filled by callers; with a null or empty list the map
            // keeps its region.
            if (ListOfDatabaseItems != null && ListOfDatabaseItems.Count > 0)
            {
                foreach (Pin pin in ListOfDatabaseItems)
                {
                    AddNewPinToMap(pin);
                }

                ZoomToAllPins();
            }
        }

        private void InitSingleDeployment()
        {
            MapPageDescription.Text = TranslatedText.mapDescriptionDatabaseItems;
            MapMarker.IsVisible = false;
            ViewMapKey.IsVisible = false;
            ToolbarItems.Remove(ToolbarSet);

            MapView.Pins.Clear();
            MapView.ExtendedPins.Clear();

            // SinglePinShow must be set before this runs, since its position, label and address
            // are read below.
            if (ListOfDatabaseItems != null)
            {
                // The static list is shared across pages, so pins from an earlier use are cleared
                // before this one is added.
                ListOfDatabaseItems.Clear();
            }
            else
            {
                ListOfDatabaseItems = new List<Pin>();
            }

            // AddNewPin ignores a null or blank label, and then there is no pin to show.
            AddNewPin(SinglePinShow.Position.Latitude, SinglePinShow.Position.Longitude, SinglePinShow.Label, "0000", SinglePinShow.Address);
            AddNewPinToMap(ListOfDatabaseItems.FirstOrDefault());

            // With one pin the bounds collapse to a point, so ZoomToAllPins falls back to its
            // minimum radius of REDUCED_RADIUS.
            ZoomToAllPins();
        }

        private void InitShowAll()
        {
            MapPageDescription.Text = MapDescription;
            showingAllSites = true;
            AndroidQuietSiteKey.IsVisible = true;
            iOSQuietSiteKey.IsVisible = true;
            QuietSitesLabel.IsVisible = true;

            MapMarker.IsVisible = false;
            ViewMapKey.IsVisible = true;
            ToolbarItems.Remove(ToolbarSet);

            MapView.Pins.Clear();
            MapView.ExtendedPins.Clear();
            // Tapping the map away from a marker hides the address panel opened by
            // OnMarkerClicked.
            MapView.MapClicked += OnMapClicked;
            // Keeps the map from moving back to its last region when the layout changes, so the
            // user's panning stays.
            MapView.MoveToLastRegionOnLayoutChange = false;

            // Same load sequence as lift-and-shift; showingAllSites is already set, so these pins
            // open the address panel on tap.
            new Thread(() =>
            {
                Thread.Sleep(500);
                ShowLoadingDialog(TranslatedText.mapDialogLoadingClosestSites);
                allSites = LibrarySQLiteDatabase.GetItemsFromTable<SiteDetails>("DatabaseLoggers");
                GetSitesWithinRadius();
                AddAppDeploymentsToListOfSites();
                DisplayLocalSites(false);
                MapView.PropertyChanged += MapView_OnPropertyChanged;
                Dialogs.DismissLoadingDialog();
            }).Start();
        }

        protected override void OnDisappearing()
        {
            // Detaches the region handler so refreshes stop once the page is gone.
            // OnMapPageCancelled fires whenever the page disappears, including after a selection
            // has popped it.
            MapView.PropertyChanged -= MapView_OnPropertyChanged;
            OnMapPageCancelled?.Invoke();

            base.OnDisappearing();
        }

        private void MapView_OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals(nameof(MapView.VisibleRegion)))
            {
                // iOS refreshes on every region change, without the debounce.
                if (App.Instance.IsOnIOS)
                {
                    RefreshSites();
                }

                else
                {
                    // Each region change drops the pending timer and starts a new one, so only the
                    // last change within 300 ms leads to a refresh.
                    pinRefreshTimer?.Dispose();
                    // Made without a due time so that the timer is its own state, and the
                    // callback disposes the timer that fired rather than a newer one.
                    pinRefreshTimer = new Timer(TimerElapsed);
                    // Fires once after 300 ms, with no repeat period.
                    pinRefreshTimer.Change(300, Timeout.Infinite);
                }
            }
        }

        private void TimerElapsed(object state)
        {
            // Runs on a timer thread; RefreshSites hands the work to a further task and returns at
            // once.
            RefreshSites();

            ((Timer)state).Dispose();
        }

        private void RefreshSites()
        {
            Task.Run(() =>
            {
                // One refresh at a time, so refreshes from quick region changes do not replace
                // and add to the list together.
                lock (refreshLock)
                {
                    // Passing true moves CenterPosition to the new visible centre, so both radius
                    // filters measure from there.
                    GetSitesWithinRadius(true);
                    AddAppDeploymentsToListOfSites();
                    DisplayLocalSites(false);
                }
            });
        }

        public async void OnPinClick(Pin pin)
        {
            if (pin is null)
            {
                return;
            }

            switch (MapInteractionType)
            {
                // While picking a position, a tapped pin only recentres the map at 150 m.
                case InteractionType.NEW_INSTALLATION_POSITION_SET:
                    currentRegion = Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(pin.Position, Xamarin.Forms.Maps.Distance.FromMeters(REDUCED_RADIUS));
                    MapView.MoveToRegion(currentRegion);

                    break;

                case InteractionType.LIFT_SHIFT_SITE_POSITION_SET:
                    // A site is chosen only if its position and SiteId match the pin and it is not
                    // occupied; otherwise the tap does nothing.
                    SiteDetails site = listOfLocalSites.FirstOrDefault(item => item.IsLocationMatching(pin.Position.Latitude, pin.Position.Longitude) && item.SiteId.Equals(pin.Label) && !item.IsOccupied);

                    if (site != null)
                    {
                        OnSiteSelected?.Invoke(site);
                        // The page pops after the callback, and OnDisappearing then also raises
                        // OnMapPageCancelled.
                        await Navigation.PopAsync();
                    }

                    break;
            }
        }

        private void Pin_Clicked(object sender, EventArgs args)
        {
            // Info-window taps wired up in AddNewPinToMap arrive here, with the sender cast to
            // Pin.
            OnPinClick((Pin)sender);
        }

        private async void OnMapTypeSelect()
        {
            // Cancel returns a title that matches none of the choices, so the map type stays
            // unchanged.
            string action = await DisplayActionSheet(TranslatedText.mapTypeSelect, TranslatedText.genericButtonCancel, null, TranslatedText.mapTypeStreet, TranslatedText.mapTypeHybrid, TranslatedText.mapTypeSatellite);

            if (action == TranslatedText.mapTypeStreet)
            {
                MapView.MapType = Xamarin.Forms.Maps.MapType.Street;
            }
            else if (action == TranslatedText.mapTypeHybrid)
            {
                MapView.MapType = Xamarin.Forms.Maps.MapType.Hybrid;
            }
            else if (action == TranslatedText.mapTypeSatellite)
            {
                MapView.MapType = Xamarin.Forms.Maps.MapType.Satellite;
            }
        }

        public async void OnMoreTap()
        {
            string action;

            // Refresh sites is offered only in lift-and-shift mode, the only mode that adds the
            // refresh toolbar item.
            if (MapInteractionType == InteractionType.LIFT_SHIFT_SITE_POSITION_SET)
            {
                action = await DisplayActionSheet(TranslatedText.toolbarMore, TranslatedText.genericButtonCancel, null, TranslatedText.mapToolbarMapType, TranslatedText.mapToolbarRefreshSites);
            }
            else
            {
                action = await DisplayActionSheet(TranslatedText.toolbarMore, TranslatedText.genericButtonCancel, null, TranslatedText.mapToolbarMapType);
            }

            if (TranslatedText.mapToolbarRefreshSites.Equals(action))
            {
                OnShowSites();
            }

            else if (TranslatedText.mapToolbarMapType.Equals(action))
            {
                OnMapTypeSelect();
            }
        }

        private async void OnShowSites()
        {
            const int timeout = 500;

            ShowLoadingDialog(TranslatedText.mapDialogLoadingClosestSites);

            await Task.Run(async () =>
            {
                await Task.Delay(timeout);
                GetSitesWithinRadius(true);
                AddAppDeploymentsToListOfSites();
                // Unlike region refreshes, this clears all pins and zooms to fit the new set.
                DisplayLocalSites();
            });

            // Dismissed only once the awaited task, including any server lookup, has finished.
            Dialogs.DismissLoadingDialog();
        }

        private void GetSitesWithinRadius(bool getNewPosition = false)
        {
            // The search radius is the visible radius times 1.5, so sites just off screen are
            // already loaded: a 200 m visible radius gives a 300 m search.
            const double loweredBy = 1.5d;

            // VisibleRegion can be null before the map has a region, so the last region set by
            // this page is used instead.
            Xamarin.Forms.Maps.MapSpan region = MapView.VisibleRegion ?? currentRegion;
            if (region == null)
            {
                ShowInfoDialog(TranslatedText.mapDialogErrorNullRegion);
                return;
            }
            int radius = (int)(region.Radius.Meters * loweredBy);

            if (allSites != null && allSites.Count > 0)
            {
                // Only refreshes move the centre; the first load measures from the CenterPosition
                // the caller gave.
                if (getNewPosition)
                {
                    CenterPosition = region.Center;
                }

                // Distances are great-circle metres from DistanceFrom; a site exactly at the
                // radius is left out.
                listOfLocalSites = allSites.FindAll(item => DistanceFrom(CenterPosition.Latitude, CenterPosition.Longitude, item.SiteLatitude, item.SiteLongitude) < radius);
            }
            else
            {
                // With no local sites the server is asked instead, sending credentials, centre and
                // radius as form fields.
                string url = Credentials.serverUrl + "loggerapi.ashx";

                string string1 = "username=" + Network.PrepareUrl(Credentials.username);
                string string2 = "&password=" + Network.PrepareUrl(Credentials.password);
                // The en-GB culture writes a dot as the decimal separator, so a centre is sent as,
                // for example, 51.5,-0.12 whatever the device locale.
                string string3 = "&gps=" + Network.PrepareUrl(region.Center.Latitude.ToString(new CultureInfo("en-GB")) + "," + region.Center.Longitude.ToString(new CultureInfo("en-GB")));
                string string4 = string.Format("&radius={0}", radius);

                string parameters = $"{string1}{string2}{string3}{string4}&IncludeSitesWithoutLoggers=true";

                string response = Network.UploadToServer(url, parameters);

                // An empty reply, or one starting with "::", is an error; the marker is stripped
                // and the rest is shown as the message.
                if (string.IsNullOrWhiteSpace(response) || response.StartsWith("::"))
                {
                    ShowInfoDialog(TranslatedText.genericTitleError, string.IsNullOrWhiteSpace(response) ? response : response.Replace("::", string.Empty));
                    return;
                }

                // The reply must pass all three XML checks before it is parsed.
                if (Network.CheckXmlStringValidity(response, "accountNumLoggers") && Network.CheckXmlStringValidity(response) && Network.CheckXmlStringValidity(response, "logger"))
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(response);
                    XmlNodeList xmlNodeListDatabaseLoggers = xmlDocument.GetElementsByTagName("logger");

                    if (xmlNodeListDatabaseLoggers.Count > 0)
                    {
                        // The list is replaced only when the reply holds loggers; otherwise the
                        // earlier sites stay and a message is shown.
                        listOfLocalSites = new List<SiteDetails>();

                        for (int i = 0; i < xmlNodeListDatabaseLoggers.Count; i++)
                        {
                            XmlNode xmlNodeDatabaseLogger = xmlNodeListDatabaseLoggers.Item(i);
                            SiteDetails siteDetails = new SiteDetails();
                            // Each logger element is mapped onto a new SiteDetails by the shared
                            // helper.
                            ClassSharedCode.SetSiteDetails(ref xmlNodeDatabaseLogger, ref siteDetails);
                            listOfLocalSites.Add(siteDetails);
                        }
                    }

                    else
                    {
                        ShowInfoDialog(TranslatedText.mapDialogErrorNoLocalSites);
                    }
                }
                else
                {
                    ShowInfoDialog(TranslatedText.mapDialogErrorNoLocalSites);
                }
            }
        }

        private void AddAppDeploymentsToListOfSites()
        {
            const double loweredBy = 1.5d;

            if (recentDbDeployments is null)
            {
                return;
            }

            Xamarin.Forms.Maps.MapSpan region = MapView.VisibleRegion ?? currentRegion;
            // Without a region there is no radius; GetSitesWithinRadius has already said so.
            if (region == null)
            {
                return;
            }
            // Same 1.5 factor as GetSitesWithinRadius, so both lists cover the same circle.
            int radius = (int)(region.Radius.Meters * loweredBy);

            // Ordered oldest first, so when several deployments share an SMS number, the newest is
            // applied last and wins.
            foreach (LoggerInfo deployment in recentDbDeployments.Where(dep => DistanceFrom(CenterPosition.Latitude, CenterPosition.Longitude, dep.Latitude, dep.Longitude) < radius).OrderBy(info => info.PosixTime))
            {
                // SingleOrDefault throws if two entries share the SMS number, so the list must
                // hold each number at most once.
                SiteDetails match = listOfLocalSites.SingleOrDefault(details => details.SmsNumber == deployment.SmsNumber);

                if (match != null)
                {
                    // A matching site takes the deployment's values, so local installs not yet
                    // synced override the stored or server data.
                    match.SerialNumber = deployment.SerialNumber;
                    match.SmsNumber = deployment.SmsNumber;
                    match.PosixTime = deployment.PosixTime;
                    match.SiteId = deployment.SiteId;
                    match.SiteLatitude = deployment.Latitude;
                    match.SiteLongitude = deployment.Longitude;
                    match.SiteAddress = deployment.Address;
                    match.SiteNotes = deployment.Notes;
                }
                else
                {
                    // A deployment with no matching site becomes a new entry; its empty LastCallIn
                    // does not parse, so it is never marked quiet.
                    listOfLocalSites.Add(new SiteDetails
                    {
                        SmsNumber = deployment.SmsNumber,
                        SerialNumber = deployment.SerialNumber,
                        SiteIdDatabase = deployment.SiteIdDatabase,
                        SiteId = deployment.SiteId,
                        OwnerId = deployment.InstallAccountId,
                        SiteAddress = deployment.Address,
                        SiteLatitude = deployment.Latitude,
                        SiteLongitude = deployment.Longitude,
                        SiteNotes = deployment.Notes,
                        PosixTime = deployment.PosixTime,
                        LastCallIn = string.Empty
                    });
                }
            }
        }

        private void DisplayLocalSites(bool zoom = true)
        {
            // The main thread reads a copy, since a later refresh may replace or add to the list
            // before this runs.
            var sites = listOfLocalSites.ToList();
            Device.BeginInvokeOnMainThread(() =>
            {
                // True redraws from scratch and fits all pins; false updates the current pins in
                // place and leaves the view where the user put it.
                if (zoom)
                {
                    MapView.Pins.Clear();
                    MapView.ExtendedPins.Clear();
                }
                
                // With an empty site list nothing below runs, so existing pins stay on the map.
                if (sites.Count > 0)
                {
                    // A live reference to the map's pin list, so it also holds pins added in the
                    // loop below; those match a site and are kept.
                    IList<Pin> currentPins = MapView.Pins;

                    foreach (SiteDetails site in sites)
                    {
                        // Positions are compared exactly, so a site already drawn at the same
                        // coordinates is skipped when not zooming.
                        bool pinOverlapping = MapView.Pins.Any(pin => pin.Position == new Xamarin.Forms.Maps.Position(site.SiteLatitude, site.SiteLongitude));

                        if (zoom || !pinOverlapping)
                        {
                            AddNewSiteToMap(site);
            }
            }

                    if (zoom)
            {
                ZoomToAllPins();
            }
                    else
                    {
                        // If position not zooming, then remove preexisting pin
                        List<Pin> toRemove = new List<Pin>();

                        foreach (Pin pin in currentPins)
                        {
                            // A pin whose coordinates match no site in the new list, such as one
                            // now outside the search circle, is marked for removal.
                            bool shouldRemove = !sites.Any(site => site.SiteLatitude == pin.Position.Latitude && site.SiteLongitude == pin.Position.Longitude);

                            if (shouldRemove)
                            {
                                toRemove.Add(pin);
                            }
                        }

                        // Removal happens after the scan so the pin list is not changed while it
                        // is being walked; extended pins at the same position go with it.
                        foreach (Pin pin in toRemove)
                        {
                            MapView.Pins.Remove(pin);

                            foreach (PinExtension extendedPin in MapView.ExtendedPins.FindAll(p => p.Position == pin.Position))
                            {
                                MapView.ExtendedPins.Remove(extendedPin);
                            }
                        }
                    }
                }
            });
        }

        private void AddNewSiteToMap(SiteDetails site)
        {
            // Sites without a SiteId get no pin.
            if (string.IsNullOrWhiteSpace(site.SiteId))
            {
                return;
            }

            Pin pin = new Pin
            {
                Position = new Xamarin.Forms.Maps.Position(site.SiteLatitude, site.SiteLongitude),
                Label = site.SiteId,
                Type = PinType.Generic,
                MarkerId = site.SiteIdDatabase.ToString()
            };

            AddNewPinToMap(pin, site);
        }

        private void AddNewPinToMap(Pin pin, SiteDetails site = null)
        {
            if (pin is null)
            {
                return;
            }

            // Each map pin has a PinExtension twin in ExtendedPins that holds its icon, device
            // type and quiet flag; the two lists are added to and removed from together.
            PinExtension extendedPin = new PinExtension(pin);

            if (site != null)
            {
                extendedPin.DeviceType = ClassSharedCode.GetDeviceType(site);

                // Only in show-all mode: a site whose last call-in parses and lies more than three
                // days back, for example 3.5 days, is flagged quiet.
                if (showingAllSites && DateTime.TryParse(site.LastCallIn, out DateTime result))
                {
                    extendedPin.IsQuiet = (DateTime.Now - result).TotalDays > 3;
                }
            }

            // Without a site, the extension's default device type decides the icon.
            extendedPin.PinImage = ClassSharedCode.GetIconForDeviceType(extendedPin.DeviceType);

            // In show-all mode a marker tap opens the address panel; in other modes an info-window
            // tap goes to OnPinClick.
            if (showingAllSites)
            {
                pin.MarkerClicked += OnMarkerClicked;
            }
            else
            {
                pin.InfoWindowClicked += Pin_Clicked;
                extendedPin.InfoWindowClicked += Pin_Clicked;
            }

            MapView.ExtendedPins.Add(extendedPin);
            MapView.Pins.Add(pin);
        }

        private void OnMarkerClicked(object sender, EventArgs args)
        {
            if (sender is Pin pin)
            {
                (string address, string displayAddress) = ClassSharedCode.GetAddressInfo(new Position(pin.Position.Latitude, pin.Position.Longitude), true);
                // The full address is kept for copying, while the shorter display form goes into
                // the panel.
                chosenSiteAddress = address;
                SiteAddressLabel.Text = displayAddress;
            }

            // The panel is shown even when the sender is not a Pin, with whatever address it held
            // before.
            SiteAddressPanel.IsVisible = true;
        }

        private void OnMapClicked(object sender, Xamarin.Forms.Maps.MapClickedEventArgs args)
        {
            SiteAddressPanel.IsVisible = false;
        }

        public static void AddNewPin(double latitude, double longitude, string label, string id, string address = null)
        {
            // Static, so other pages can queue pins before this page exists; a null or blank label
            // drops the pin.
            if (label is null || string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            if (ListOfDatabaseItems is null)
            {
                ListOfDatabaseItems = new List<Pin>();
            }

            ListOfDatabaseItems.Add(new Pin
            {
                Position = new Xamarin.Forms.Maps.Position(latitude, longitude),
                Label = label,
                Type = PinType.Generic,
                Address = address,
                MarkerId = id
            });
        }

        private void ZoomToAllPins()
        {
            if (MapView.Pins.Count == 0)
            {
                return;
            }

            // Bounds start at the sentinels and close in on the pins.
            double minLat = MAX_LAT_LONG;
            double minLong = MAX_LAT_LONG;
            double maxLat = MIN_LAT_LONG;
            double maxLong = MIN_LAT_LONG;

            foreach (Pin pin in MapView.Pins)
            {
                Xamarin.Forms.Maps.Position position = pin.Position;

                // A pin at exactly 0,0 counts as unset and is left out of the bounds.
                if (position.Latitude != 0 || position.Longitude != 0)
                {
                    maxLat = Math.Max(maxLat, position.Latitude);
                    maxLong = Math.Max(maxLong, position.Longitude);
                    minLat = Math.Min(minLat, position.Latitude);
                    minLong = Math.Min(minLong, position.Longitude);
                }
            }

            // If every pin was at 0,0 the bounds were never touched, and the map stays where it
            // is.
            if (maxLat == MIN_LAT_LONG || maxLong == MIN_LAT_LONG || minLat == MAX_LAT_LONG || minLong == MAX_LAT_LONG)
            {
                return;
            }

            // For example, pins at 51.000,-0.100 and 51.002,-0.098 give a centre of 51.001,-0.099.
            Xamarin.Forms.Maps.Position center = new Xamarin.Forms.Maps.Position((minLat + maxLat) / 2f, (minLong + maxLong) / 2f);

            // The radius is the full corner-to-corner distance, about 263 m in that example, so
            // every pin fits with margin; a lone pin gives 0, which is raised to 150 m.
            double distance = DistanceFrom(minLat, minLong, maxLat, maxLong);
            distance = Math.Max(distance, REDUCED_RADIUS);

            currentRegion = Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(center, Xamarin.Forms.Maps.Distance.FromMeters(distance));
            MapView.MoveToRegion(currentRegion);
}

        /// <summary>
        /// Haversine great-circle distance in metres between two points given in degrees, using
        /// 6378137 m, the WGS 84 equatorial radius.
        /// </summary>
        private static double DistanceFrom(double latA, double lonA, double latB, double lonB)
        {
            double latDif = DegToRad(latB) - DegToRad(latA);
            double lonDif = DegToRad(lonB) - DegToRad(lonA);

            double a = Math.Sin(latDif / 2f) * Math.Sin(latDif / 2f) + Math.Cos(DegToRad(latA)) * Math.Cos(DegToRad(latB)) * Math.Sin(lonDif / 2f) * Math.Sin(lonDif / 2f);
            // c is the central angle in radians, which the radius turns into metres.
            double c = 2f * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1f - a));

            return 6378137f * c;
        }

        private static double DegToRad(double degrees)
        {
            // Converts degrees to radians, so 180 gives pi.
            return Math.PI * degrees / 180.0f;
        }

        private void SetNewPosition(object sender, EventArgs args)
        {
            // The chosen position is the centre of the visible region, or of the last region this
            // page set.
            Xamarin.Forms.Maps.MapSpan region = MapView.VisibleRegion ?? currentRegion;

            if (region == null)
            {
                ShowInfoDialog(TranslatedText.mapDialogErrorNullRegion);
                return;
            }

            Xamarin.Forms.Maps.Position center = region.Center;

            OnPositionSelected?.Invoke(center.Latitude, center.Longitude);

            // The pop is not awaited; OnDisappearing will also raise OnMapPageCancelled.
            _ = Navigation.PopAsync();
        }

        private void ButtonCreateSite_Clicked(object sender, EventArgs args)
        {
            // Marks the install page's next position as a new site with empty details, then reuses
            // SetNewPosition to return the centre.
            App.tabbedPage.pageInstall.currentLoggerInfo.IsNewSite = true;
            App.tabbedPage.pageInstall.currentSiteDetails = new SiteDetails();

            SetNewPosition(sender, args);
            }

        private async void CopyAddressToClipboard(object sender, EventArgs args)
        {
            // Copies the address of the last tapped marker, which is empty if no marker has been
            // tapped.
            await Clipboard.SetTextAsync(chosenSiteAddress);
            Dialogs.ShowShortToast(TranslatedText.AddressCopiedToClipboard);
        }

        private void ShowInfoDialog(string title = null, string message = null)
        {
            // The title defaults to the page title; a call with one argument sets the title, not
            // the message.
            Dialogs.InfoDialogShow(this, title ?? TranslatedText.mapPageTitle, message);
        }

        private static void ShowLoadingDialog(string message)
        {
            Dialogs.LoadingDialogShow(TranslatedText.mapPageTitle, message);
        }

        /// <summary>
        /// Set by the caller before the page appears; OnAppearing, OnPinClick and OnMoreTap branch
        /// on it.
        /// </summary>
        public enum InteractionType
        {
            NEW_INSTALLATION_POSITION_SET,
            LIFT_SHIFT_SITE_POSITION_SET,
            SHOW_ALL_DEPLOYMENTS,
            SHOW_SINGLE_DEPLOYMENT,
            SHOW_ALL_SITES,
            UNKNOWN
        }
    }
}
