/*
 * Lays out one list row whose look is set only through its own bindable properties. The
 * constructor builds the child views once and binds each of them back to those properties, so
 * changing a property on the row updates the matching child. ImageSourceFile is the one property
 * that is not bound: a change callback turns the file name into the image's source. A tap on the
 * image area is passed on to whatever handler OnImageTap holds when the tap happens.
 */
using System;
using Xamarin.Forms;

namespace GeoInstallerX
{
    /// <summary>
    /// A list row built as a view (not a Cell), so it can sit in a StackLayout: a header, the value
    /// below it, an optional image on the right and a separator line underneath. A tap on the image
    /// runs OnImageTap with the image's layout as sender; that layout's tap recognizer carries the
    /// header text as its CommandParameter.
    /// </summary>
    public class ViewListItemCell : ContentView
    {
        /// <summary>
        /// Text feeds both the header label and the tap recognizer's CommandParameter, so changing
        /// it also changes what tap handlers receive.
        /// </summary>
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(ViewListItemCell), string.Empty);

        public static readonly BindableProperty SubTextProperty =
            BindableProperty.Create(nameof(SubText), typeof(string), typeof(ViewListItemCell), string.Empty);

        /// <summary>
        /// A callback is used here rather than a binding because the string has to become an
        /// ImageSource. It runs only when the value changes, so the empty default never reaches it.
        /// </summary>
        public static readonly BindableProperty ImageSourceFileProperty =
            BindableProperty.Create(nameof(ImageSourceFile), typeof(string), typeof(ViewListItemCell), string.Empty,
                propertyChanged: (bindable, oldValue, newValue) =>
                {
                    var file = newValue as string;
                    // An empty file name leaves the image without a source.
                    ((ViewListItemCell)bindable)._image.Source = string.IsNullOrEmpty(file) ? null : ImageSource.FromFile(file);
                });

        /// <summary>
        /// This holds a single delegate, not an event, so assigning a new handler replaces the old
        /// one.
        /// </summary>
        public static readonly BindableProperty OnImageTapProperty =
            BindableProperty.Create(nameof(OnImageTap), typeof(EventHandler), typeof(ViewListItemCell));

        /// <summary>
        /// Shows or hides the image; the texts are always shown.
        /// </summary>
        public static readonly BindableProperty VisibleProperty =
            BindableProperty.Create(nameof(Visible), typeof(bool), typeof(ViewListItemCell), false);

        /// <summary>
        /// By default the separator is shown, light gray and 1 unit tall.
        /// </summary>
        public static readonly BindableProperty SeparatorVisibleProperty =
            BindableProperty.Create(nameof(SeparatorVisible), typeof(bool), typeof(ViewListItemCell), true);

        public static readonly BindableProperty SeparatorColorProperty =
            BindableProperty.Create(nameof(SeparatorColor), typeof(Color), typeof(ViewListItemCell), Color.LightGray);

        public static readonly BindableProperty SeparatorHeightRequestProperty =
            BindableProperty.Create(nameof(SeparatorHeightRequest), typeof(double), typeof(ViewListItemCell), 1.0);

        /// <summary>
        /// This is kept as a field only so the ImageSourceFile callback can reach the image; the
        /// other children are reached through bindings.
        /// </summary>
        private readonly Image _image;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string SubText
        {
            get => (string)GetValue(SubTextProperty);
            set => SetValue(SubTextProperty, value);
        }

        public string ImageSourceFile
        {
            get => (string)GetValue(ImageSourceFileProperty);
            set => SetValue(ImageSourceFileProperty, value);
        }

        public EventHandler OnImageTap
        {
            get => (EventHandler)GetValue(OnImageTapProperty);
            set => SetValue(OnImageTapProperty, value);
        }

        public bool Visible
        {
            get => (bool)GetValue(VisibleProperty);
            set => SetValue(VisibleProperty, value);
        }

        public bool SeparatorVisible
        {
            get => (bool)GetValue(SeparatorVisibleProperty);
            set => SetValue(SeparatorVisibleProperty, value);
        }

        public Color SeparatorColor
        {
            get => (Color)GetValue(SeparatorColorProperty);
            set => SetValue(SeparatorColorProperty, value);
        }

        public double SeparatorHeightRequest
        {
            get => (double)GetValue(SeparatorHeightRequestProperty);
            set => SetValue(SeparatorHeightRequestProperty, value);
        }

        public ViewListItemCell()
        {
            var header = new Label();
            // Each child binding uses source: this, so it reads the row's own properties and not
            // the BindingContext the row inherits. Without it, Text would be looked up on the
            // bound model.
            header.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
            // The colour comes from the "PrimaryText" resource and follows any later change to
            // that resource.
            header.SetDynamicResource(Label.TextColorProperty, "PrimaryText");

            // With tail truncation, a long value stays on one line and ends in an ellipsis instead
            // of wrapping.
            var value = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            value.SetBinding(Label.TextProperty, new Binding(nameof(SubText), source: this));
            value.SetDynamicResource(Label.TextColorProperty, "SecondaryText");

            // FillAndExpand lets the texts take the spare width, which pushes the image to the
            // row's right end.
            var texts = new StackLayout
            {
                Spacing = 2,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children = { header, value }
            };

            // AspectFit keeps the picture's proportions inside the 32 by 32 box.
            _image = new Image
            {
                Aspect = Aspect.AspectFit,
                HeightRequest = 32,
                WidthRequest = 32
            };

            // The image's layout is the sender of OnImageTap, and the first gesture recognizer on
            // it names the row through its CommandParameter.
            var imageTap = new TapGestureRecognizer();
            imageTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding(nameof(Text), source: this));
            // The handler is read at tap time, so one set after construction still runs. With no
            // handler, the tap does nothing.
            imageTap.Tapped += (sender, args) => OnImageTap?.Invoke(sender, args);

            var imageLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(8, 0, 0, 0),
                Children = { _image }
            };
            // The recognizer sits on the layout, so its 8-unit left padding is part of the tap
            // area.
            imageLayout.GestureRecognizers.Add(imageTap);
            // Hiding the layout takes the image and its tap area out of the row together.
            imageLayout.SetBinding(IsVisibleProperty, new Binding(nameof(Visible), source: this));

            // This gives 14 units of padding left and right and 10 units top and bottom.
            var row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(14, 10),
                Children = { texts, imageLayout }
            };

            var separator = new BoxView { HorizontalOptions = LayoutOptions.FillAndExpand };
            separator.SetBinding(BoxView.ColorProperty, new Binding(nameof(SeparatorColor), source: this));
            separator.SetBinding(HeightRequestProperty, new Binding(nameof(SeparatorHeightRequest), source: this));
            separator.SetBinding(IsVisibleProperty, new Binding(nameof(SeparatorVisible), source: this));

            // Zero spacing puts the separator directly under the row with no gap.
            Content = new StackLayout
            {
                Spacing = 0,
                Children = { row, separator }
            };
        }
    }
}
