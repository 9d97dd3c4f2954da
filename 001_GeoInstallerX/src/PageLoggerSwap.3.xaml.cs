/*
 * Builds the swap page's whole visual tree in code, then keeps the controls in fields for the rest
 * of the class to fill and toggle. The site summary grid and the site-details section start
 * hidden, and the update switch and swap button start disabled. The list cells take their text,
 * image, tap action and visibility by binding to the properties of each cell's BindingContext. All
 * styles and colours come through one resource lookup that checks the page before the application.
 */
using GeoInstallerX.PageSwap;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Image = Xamarin.Forms.Image;
using Font = Xamarin.Forms.Font;

namespace GeoInstallerX
{
    public partial class PageLoggerSwap : ContentPage, IPageLocationListener
    {
        private ViewListItemCell ViewOldSms;
        private Grid GridOfSummary;
        private Label LabelSiteId;
        private Label SiteId;
        private Label LabelAddress;
        private Label Address;
        private Label LabelLastCallIn;
        private Label LastCallIn;
        private ViewListItemCell ViewNewSms;
        private Label LabelUpdateSite;
        private Switch SwitchUpdateSite;
        private ContentView UpdateSiteDetailsView;
        private ViewListItemCell ViewGps;
        private ViewListItemCell ViewAddress;
        private ViewListItemCell ViewSiteId;
        private ViewListItemCell ViewNotes;
        private ViewListItemCell ViewPhotos;
        private Button SwapButton;

        /// <summary>
        /// Resources is replaced first, so the implicit ViewListItemCell style is in place before
        /// any cell is created and applies to every cell on the page.
        /// </summary>
        private void InitializeComponent()
        {
            Resources = new ResourceDictionary();
            var cellStyle = new Style(typeof(ViewListItemCell));
            cellStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindResource("WindowForeground") });
            cellStyle.Setters.Add(new Setter { Property = ViewListItemCell.SeparatorColorProperty, Value = FindResource("DividerColour") });
            cellStyle.Setters.Add(new Setter { Property = ViewListItemCell.SeparatorHeightRequestProperty, Value = 0.5 });
            Resources.Add(cellStyle);

            BackgroundColor = (Color)FindResource("WindowBackground");
            SetBinding(TitleProperty, new Binding(".", source: TranslatedText.deviceSwapPageTitle));
            if (Device.RuntimePlatform == Device.iOS)
                Icon = "Swap/SwapIcon.png";

            var pageLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };
            var scrollLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };

            // Old and new device
            scrollLayout.Children.Add(CreateGroupHeader(TranslatedText.deviceSwapPageTitle));
            scrollLayout.Children.Add(CreateStyledBox("GroupHeaderSplitter"));
            ViewOldSms = CreateListItemCell(false, DeviceNumber_ItemTapped);
            scrollLayout.Children.Add(ViewOldSms);

            // Site summary
            GridOfSummary = new Grid
            {
                BackgroundColor = (Color)FindResource("WindowForeground"),
                IsVisible = false,
                Padding = new Thickness(8)
            };
            GridOfSummary.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            GridOfSummary.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            GridOfSummary.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            GridOfSummary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            GridOfSummary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            LabelSiteId = CreateSummaryLabel(TranslatedText.labelSiteId);
            GridOfSummary.Children.Add(LabelSiteId, 0, 0);
            SiteId = CreateSummaryLabel(null);
            GridOfSummary.Children.Add(SiteId, 1, 0);
            LabelAddress = CreateSummaryLabel(TranslatedText.LabelSiteAddress);
            GridOfSummary.Children.Add(LabelAddress, 0, 1);
            Address = CreateSummaryLabel(null);
            Address.LineBreakMode = LineBreakMode.TailTruncation;
            GridOfSummary.Children.Add(Address, 1, 1);
            LabelLastCallIn = CreateSummaryLabel(TranslatedText.deviceSwapLabelLastCallIn);
            GridOfSummary.Children.Add(LabelLastCallIn, 0, 2);
            LastCallIn = CreateSummaryLabel(null);
            GridOfSummary.Children.Add(LastCallIn, 1, 2);
            scrollLayout.Children.Add(GridOfSummary);

            scrollLayout.Children.Add(CreateStyledBox("PageDivider"));
            ViewNewSms = CreateListItemCell(false, DeviceNumber_ItemTapped);
            scrollLayout.Children.Add(ViewNewSms);
            scrollLayout.Children.Add(CreateStyledBox("PageDivider"));

            // Switch to update the site details
            var updateSiteLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(14, 12),
                BackgroundColor = (Color)FindResource("WindowForeground")
            };
            var updateSiteTap = new TapGestureRecognizer();
            updateSiteTap.Tapped += UpdateOtherSiteDetailsSwitch_OnTapped;
            updateSiteLayout.GestureRecognizers.Add(updateSiteTap);

            LabelUpdateSite = new Label
            {
                TextColor = (Color)FindResource("DisabledText"),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            LabelUpdateSite.SetBinding(Label.TextProperty, new Binding(".", source: TranslatedText.deviceSwapSwitchText));
            updateSiteLayout.Children.Add(LabelUpdateSite);

            SwitchUpdateSite = new Switch
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                IsToggled = false,
                IsEnabled = false
            };
            SwitchUpdateSite.Toggled += SwitchUpdateSite_Toggled;
            updateSiteLayout.Children.Add(SwitchUpdateSite);
            scrollLayout.Children.Add(updateSiteLayout);

            scrollLayout.Children.Add(CreateStyledBox("PageDivider"));

            // Site details to update
            var siteDetailsLayout = new StackLayout { Spacing = 0 };
            siteDetailsLayout.Children.Add(CreateGroupHeader(TranslatedText.groupTitleSiteDetails));
            siteDetailsLayout.Children.Add(CreateStyledBox("GroupHeaderSplitter"));
            ViewGps = CreateListItemCell(true, ListOfConfigurationsForUpdateXAML_ItemTapped);
            siteDetailsLayout.Children.Add(ViewGps);
            ViewAddress = CreateListItemCell(true, ListOfConfigurationsForUpdateXAML_ItemTapped);
            siteDetailsLayout.Children.Add(ViewAddress);
            ViewSiteId = CreateListItemCell(true, ListOfConfigurationsForUpdateXAML_ItemTapped);
            siteDetailsLayout.Children.Add(ViewSiteId);
            ViewNotes = CreateListItemCell(true, ListOfConfigurationsForUpdateXAML_ItemTapped);
            siteDetailsLayout.Children.Add(ViewNotes);
            UpdateSiteDetailsView = new ContentView
            {
                IsVisible = false,
                Content = siteDetailsLayout
            };
            scrollLayout.Children.Add(UpdateSiteDetailsView);

            // Photos
            scrollLayout.Children.Add(CreateGroupHeader(TranslatedText.GroupTitlePhotos));
            scrollLayout.Children.Add(CreateStyledBox("GroupHeaderSplitter"));
            ViewPhotos = CreateListItemCell(true, ListOfConfigurationsForUpdateXAML_ItemTapped);
            scrollLayout.Children.Add(ViewPhotos);

            pageLayout.Children.Add(new ScrollView { Content = scrollLayout });

            SwapButton = new Button
            {
                Style = (Style)FindResource("ContainedButton"),
                VerticalOptions = LayoutOptions.End,
                IsEnabled = false
            };
            SwapButton.SetBinding(Button.TextProperty, new Binding(".", source: TranslatedText.deviceSwapButtonSwapText));
            SwapButton.Clicked += SwapButton_Clicked;
            pageLayout.Children.Add(SwapButton);

            Content = pageLayout;
        }

        private object FindResource(string key)
        {
            // Page-level keys shadow application-level keys with the same name.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            // A missing key fails here, during construction, rather than leaving a control
            // unstyled.
            throw new KeyNotFoundException("StaticResource not found for key " + key);
        }

        private Label CreateGroupHeader(string text)
        {
            var label = new Label { Style = (Style)FindResource("GroupHeaderLabel") };
            // The path "." binds to the string itself, so the label shows the text as given.
            label.SetBinding(Label.TextProperty, new Binding(".", source: text));
            return label;
        }

        private BoxView CreateStyledBox(string styleKey)
        {
            return new BoxView { Style = (Style)FindResource(styleKey) };
        }

        private Label CreateSummaryLabel(string caption)
        {
            var label = new Label
            {
                TextColor = (Color)FindResource("SecondaryText"),
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            // A null caption leaves the label empty, ready for a value to be set later; otherwise
            // "Name" is shown as "Name:".
            if (caption != null)
                label.SetBinding(Label.TextProperty, new Binding(".", stringFormat: "{0}:", source: caption));
            return label;
        }

        private ViewListItemCell CreateListItemCell(bool separatorVisible, EventHandler onTapped)
        {
            var cell = new ViewListItemCell();
            cell.SetBinding(ViewListItemCell.TextProperty, new Binding("Header"));
            cell.SetBinding(ViewListItemCell.SubTextProperty, new Binding("SubHeader"));
            cell.SetBinding(ViewListItemCell.ImageSourceFileProperty, new Binding("ImageSourceFile"));
            cell.SetBinding(ViewListItemCell.OnImageTapProperty, new Binding("OnClickAction"));
            cell.SetBinding(ViewListItemCell.VisibleProperty, new Binding("Visible"));
            // This is a fixed value per cell, unlike the bound properties above.
            cell.SetValue(ViewListItemCell.SeparatorVisibleProperty, separatorVisible);

            var tap = new TapGestureRecognizer();
            tap.Tapped += onTapped;
            cell.GestureRecognizers.Add(tap);
            return cell;
        }
    }
}
