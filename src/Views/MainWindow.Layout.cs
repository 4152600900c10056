/*
 * Builds the whole MainWindow layout in code once its XAML has loaded, with the XAML supplying the
 * styles, data templates and resources. InitializeComponent sets the window chrome and stacks
 * three rows: a title bar, a body with two cards and an activity strip. The title bar, body, card
 * and activity builders each return one subtree, and the caller places it by Grid row or column.
 * Dynamic values are Bindings by property name, resolved against the window's DataContext, and
 * flags such as IsSharing and HasSessionCode show, hide, enable or disable controls. Brushes, icon
 * geometries and item templates all come through Resource<T>, which gives null instead of throwing
 * when a key is not found.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Astra.Desktop.ViewModels;

namespace Astra.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The comma-separated list is a fallback chain of font names, and the first one the system can
    /// supply is used. The machine ID or address box and the code box in the remote card share this
    /// one instance, so both render their text in fixed-width glyphs.
    /// </summary>
    private static readonly FontFamily MonoFont = new("Cascadia Mono,Consolas,monospace");

    /// <summary>
    /// The XAML loads first so that every Resource lookup after it, starting with VoidBrush, can
    /// find keys the XAML defines. The window then extends its client area into the decorations and
    /// sets a 46-pixel title bar height hint, which matches the first row of the root grid. That
    /// first row holds the title bar built in code, and the window title is left empty. The root
    /// grid's margin is bound to the window's OffScreenMargin, so when part of the window lies off
    /// the screen the content is inset by that amount.
    /// </summary>
    private void InitializeComponent()
    {
        // MainWindow.axaml holds the styles, the DataContext and the item templates.
        AvaloniaXamlLoader.Load(this);
        using (var icon = AssetLoader.Open(new Uri("avares://Astra/Assets/astra.ico")))
            Icon = new WindowIcon(icon);
        Title = "";
        Width = 1000;
        Height = 648;
        MinWidth = 880;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Resource<IBrush>("VoidBrush");
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaTitleBarHeightHint = 46;

        var root = new Grid { RowDefinitions = new RowDefinitions("46,*,Auto") };
        root.Bind(MarginProperty, this.GetObservable(OffScreenMarginProperty));
        root.Children.Add(BuildTitleBar());
        root.Children.Add(BuildBody());
        root.Children.Add(BuildActivity());

        Content = new Panel { Children = { root } };
    }

    /// <summary>
    /// Builds the row-0 strip with the mark, the wordmark and a tag on the left and the bound
    /// status text on the right. The columns are Auto,*,Auto, so the star column absorbs the spare
    /// width and pushes the status to the right edge of the margined area.
    /// </summary>
    private Control BuildTitleBar()
    {
        // Status text bound to StatusText, placed in column 2. MaxWidth 340 with character
        // ellipsis keeps a long status message from widening the Auto column into the wordmark.
        var status = new TextBlock
        {
            [Grid.ColumnProperty] = 2,
            [!TextBlock.TextProperty] = new Binding("StatusText"),
            FontSize = 11,
            Foreground = Resource<IBrush>("TextLo"),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 340,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The using declaration disposes the asset stream at the end of the method. The Bitmap
        // that reads it is created inside the return expression, before that disposal runs.
        using var mark = AssetLoader.Open(new Uri("avares://Astra/Assets/astra-mark.png"));

        // The right margin of 196 is much wider than the left margin of 18, so the status text
        // stops well short of the window's right edge.
        return new Grid
        {
            [Grid.RowProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(18, 0, 196, 0),
            Children =
            {
                new StackPanel
                {
                    // The wordmark group is one horizontal StackPanel with 12-pixel spacing, so it
                    // takes a single Auto column.
                    [Grid.ColumnProperty] = 0,
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new Image
                        {
                            // The mark is drawn at a fixed 24 by 24 pixels whatever the bitmap's
                            // own size.
                            Source = new Bitmap(mark),
                            Width = 24,
                            Height = 24,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new TextBlock { Classes = { "wordmark" }, Text = "ASTRA" },
                        new Border
                        {
                            BorderBrush = Resource<IBrush>("HairLine"),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(3),
                            Padding = new Thickness(6, 2, 6, 2),
                            VerticalAlignment = VerticalAlignment.Center,
                            Child = new TextBlock { Classes = { "wordmark-tag" }, Text = "VEHICLE INTERFACE BRIDGE" },
                        },
                    },
                },
                status,
            },
        };
    }

    /// <summary>
    /// Builds row 1 from two cards in columns 0 and 2 of "*,10,*". The 10-pixel middle column is an
    /// empty gutter, and the two star columns split the rest equally. For example, at the default
    /// width of 1000 the 14-pixel side margins leave 972, and minus the gutter that gives 481
    /// pixels per card.
    /// </summary>
    private Control BuildBody()
    {
        var localCard = BuildThisMachineCard();
        // The card builders do not set a column themselves, so the column is attached here after
        // each card is built.
        Grid.SetColumn(localCard, 0);
        var remoteCard = BuildRemoteCard();
        Grid.SetColumn(remoteCard, 2);

        return new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("*,10,*"),
            Margin = new Thickness(14, 4, 14, 0),
            Children = { localCard, remoteCard },
        };
    }

    /// <summary>
    /// Builds the left card. It has a scrollable upper part with the header, machine ID, connection
    /// code and adapter settings, and below that a fixed actions area with the start or stop button
    /// and the "in use by" tile. The adapter combo, Refresh, the network checkbox and the port box
    /// are all bound to !IsSharing for enabled state, so none of the share settings can change
    /// while sharing is on.
    /// </summary>
    private Control BuildThisMachineCard()
    {
        // Fixed 26-pixel header. The "Sharing" dot and label in the Auto column show only while
        // IsSharing is true; otherwise only the icon and "THIS MACHINE" are visible.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Height = 26,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 7,
                    [Grid.ColumnProperty] = 0,
                    Children =
                    {
                        IconPath("IconMachine", "icon", "eyebrow"),
                        new TextBlock { Classes = { "eyebrow" }, Text = "THIS MACHINE", VerticalAlignment = VerticalAlignment.Center },
                    },
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    [!IsVisibleProperty] = new Binding("IsSharing"),
                    Children =
                    {
                        new Border { Classes = { "dot", "good" } },
                        new TextBlock
                        {
                            Text = "Sharing",
                            FontSize = 11,
                            Foreground = Resource<IBrush>("Good"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                },
            },
        };

        // Machine ID readout bound to MachineId, with a Copy button in the Auto column bound to
        // CopyMachineIdCommand. The readout takes the star column, so it gets whatever width the
        // button leaves.
        var machineId = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Classes = { "readout-label" }, Text = "MACHINE ID" },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 0,
                            Classes = { "readout" },
                            [!TextBlock.TextProperty] = new Binding("MachineId"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "mini" },
                            VerticalAlignment = VerticalAlignment.Center,
                            [!Button.CommandProperty] = new Binding("CopyMachineIdCommand"),
                            Content = IconLabel(IconPath("IconCopy", "icon", "sm"), "Copy", 6),
                        },
                    },
                },
            },
        };

        var connectionCode = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Classes = { "readout-label" }, Text = "CONNECTION CODE" },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            // Both readouts sit in column 0 and are bound to HasSessionCode and
                            // its negation, so exactly one of the code and the dash shows. The
                            // "New code" button and the two hints follow the same flag.
                            [Grid.ColumnProperty] = 0,
                            Classes = { "readout-code" },
                            [!TextBlock.TextProperty] = new Binding("SessionCodeDisplay"),
                            [!IsVisibleProperty] = new Binding("HasSessionCode"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 0,
                            Classes = { "readout-empty" },
                            Text = "—",
                            [!IsVisibleProperty] = new Binding("!HasSessionCode"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "mini" },
                            Content = "New code",
                            VerticalAlignment = VerticalAlignment.Center,
                            [!IsVisibleProperty] = new Binding("HasSessionCode"),
                            [!Button.CommandProperty] = new Binding("NewCodeCommand"),
                        },
                    },
                },
                new TextBlock
                {
                    Classes = { "hint" },
                    Margin = new Thickness(0, 4, 0, 0),
                    [!IsVisibleProperty] = new Binding("HasSessionCode"),
                    Text = "Read both to whoever is connecting. A new code retires this one; links already open keep working.",
                },
                new TextBlock
                {
                    Classes = { "hint" },
                    Margin = new Thickness(0, 4, 0, 0),
                    [!IsVisibleProperty] = new Binding("!HasSessionCode"),
                    Text = "A code appears once this machine starts sharing.",
                },
            },
        };

        // Adapter picker plus network options. The refresh button sits beside the combo in an Auto
        // column with an 8-pixel left margin, and the checkbox and port share a second "*,Auto"
        // row.
        var adapter = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Classes = { "readout-label" }, Text = "ADAPTER TO SHARE" },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new ComboBox
                        {
                            // The FuncDataTemplate ignores its item and data arguments and builds
                            // a fresh instance of the XAML "AdapterTemplate" for each
                            // ShareableAdapter it presents. That instance's bindings then resolve
                            // through the DataContext set on it by the presenter that shows the
                            // item.
                            [Grid.ColumnProperty] = 0,
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Adapters"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedAdapter"),
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            [!IsEnabledProperty] = new Binding("!IsSharing"),
                            ItemTemplate = new FuncDataTemplate<ShareableAdapter>((_, _) => BuildAdapterItem()),
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "mini" },
                            Margin = new Thickness(8, 0, 0, 0),
                            [!Button.CommandProperty] = new Binding("RefreshAdaptersCommand"),
                            [!IsEnabledProperty] = new Binding("!IsSharing"),
                            Content = IconLabel(IconPath("IconRefresh", "icon", "sm"), "Refresh", 6),
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new CheckBox
                        {
                            // The port box is bound to the view model's int Port, so only text
                            // that parses as a number reaches it.
                            [Grid.ColumnProperty] = 0,
                            Content = "Reachable over the network",
                            [!ToggleButton.IsCheckedProperty] = new Binding("ShareOnNetwork"),
                            [!IsEnabledProperty] = new Binding("!IsSharing"),
                            Foreground = Resource<IBrush>("TextMid"),
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The Port label and its 76-pixel text box sit together in the
                                    // Auto column at the right, so the checkbox text takes the
                                    // remaining width.
                                    Text = "Port",
                                    FontSize = 11.5,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Foreground = Resource<IBrush>("TextLo"),
                                },
                                new TextBox
                                {
                                    [!TextBox.TextProperty] = new Binding("Port"),
                                    Width = 76,
                                    FontSize = 12,
                                    [!IsEnabledProperty] = new Binding("!IsSharing"),
                                },
                            },
                        },
                    },
                },
                new TextBlock
                {
                    Classes = { "hint" },
                    Text = "Off, only programs on this machine can use it. Chiron here finds it either way.",
                },
            },
        };

        // The scroller takes the star row of the card grid, so it gets all the height the actions
        // row leaves. Horizontal scrolling is disabled, which limits content to the card width so
        // wrapping hints wrap instead of overflowing. The 10-pixel right margin keeps the content
        // clear of the vertical bar when it appears.
        var scroller = new ScrollViewer
        {
            [Grid.RowProperty] = 0,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 13,
                Margin = new Thickness(0, 0, 10, 0),
                Children = { header, machineId, connectionCode, adapter },
            },
        };

        // The dot always carries "dot" and gains "good" only while HasIncoming is true, which
        // switches its style without a second element.
        var clientDot = new Border { Classes = { "dot" }, VerticalAlignment = VerticalAlignment.Center };
        // The third argument of BindClass is passed as null with the null-forgiving operator.
        clientDot.BindClass("good", new Binding("HasIncoming"), null!);

        // Actions in the Auto row under the scroller, which stays in view however far the settings
        // scroll. The two buttons are bound to the same ToggleSharingCommand, and their visibility
        // is bound to IsSharing and its negation, so exactly one shows. They differ only in class,
        // icon and label.
        var actions = new StackPanel
        {
            [Grid.RowProperty] = 1,
            Spacing = 14,
            Margin = new Thickness(0, 14, 0, 0),
            Children =
            {
                new Button
                {
                    // The START button's "accent" class and the STOP button's "danger" class
                    // select different XAML styles for the two states.
                    Classes = { "accent" },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    [!Button.CommandProperty] = new Binding("ToggleSharingCommand"),
                    [!IsVisibleProperty] = new Binding("!IsSharing"),
                    Content = IconLabel(IconPath("IconShare", "icon"), "START SHARING", 8),
                },
                new Button
                {
                    Classes = { "danger" },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    [!Button.CommandProperty] = new Binding("ToggleSharingCommand"),
                    [!IsVisibleProperty] = new Binding("IsSharing"),
                    Content = IconLabel(IconPath("IconDisconnect", "icon"), "STOP SHARING", 8),
                },
                new Border
                {
                    Classes = { "tile" },
                    Padding = new Thickness(16, 14, 16, 14),
                    Background = Resource<IBrush>("GlassFill"),
                    BorderBrush = Resource<IBrush>("HairLine"),
                    Child = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Classes = { "readout-label" }, Text = "IN USE BY", Margin = new Thickness(0) },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 9,
                                [!IsVisibleProperty] = new Binding("IsSharing"),
                                Children =
                                {
                                    clientDot,
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("IncomingText"),
                                        FontSize = 12,
                                        Foreground = Resource<IBrush>("TextMid"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        TextWrapping = TextWrapping.Wrap,
                                    },
                                },
                            },
                            new TextBlock
                            {
                                Classes = { "hint" },
                                [!IsVisibleProperty] = new Binding("!IsSharing"),
                                Margin = new Thickness(0),
                                Text = "Nothing is being shared, so nothing can reach this machine.",
                            },
                        },
                    },
                },
            },
        };

        // The card is a "glass" border around a "*,Auto" grid. Row 0 is the scroller and row 1 is
        // the actions, which each set their own Grid.Row.
        return new Border
        {
            Classes = { "glass" },
            Padding = new Thickness(18, 16, 18, 16),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Children = { scroller, actions },
            },
        };
    }

    /// <summary>
    /// Builds the right card as a DockPanel. The input section is docked to the top, and the links
    /// scroller, added last, fills the remaining height.
    /// </summary>
    private Control BuildRemoteCard()
    {
        // The top section holds the header with a link-count chip, the inputs for machine ID or
        // address and their code, the Connect button, an error tile and a one-pixel hairline
        // divider.
        var top = new StackPanel
        {
            [DockPanel.DockProperty] = Dock.Top,
            Spacing = 14,
            Children =
            {
                new Grid
                {
                    // The chip bound to LinkCountText sits in the Auto column, so it keeps its
                    // natural width while the title takes the rest.
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Height = 26,
                    Children =
                    {
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 7,
                            [Grid.ColumnProperty] = 0,
                            Children =
                            {
                                IconPath("IconRemote", "icon", "eyebrow"),
                                new TextBlock { Classes = { "eyebrow" }, Text = "REMOTE ADAPTERS", VerticalAlignment = VerticalAlignment.Center },
                            },
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "chip" },
                            Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("LinkCountText") },
                        },
                    },
                },
                new StackPanel
                {
                    Spacing = 9,
                    Children =
                    {
                        new TextBlock { Classes = { "readout-label" }, Text = "MACHINE ID OR ADDRESS" },
                        new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("RemoteTarget"),
                            PlaceholderText = "HD-7K4M-2QX9  or  192.168.1.40",
                            FontFamily = MonoFont,
                        },
                        new TextBlock { Classes = { "readout-label" }, Text = "THEIR CODE", Margin = new Thickness(0, 6, 0, 5) },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children =
                            {
                                new TextBox
                                {
                                    // The code box adds 2 units of letter spacing to the mono
                                    // font. Connect is disabled while IsConnecting is true, so the
                                    // button cannot start a second attempt while one is running.
                                    // The error tile below is shown only when ConnectError is not
                                    // null or empty. Its fill and border are the same red-toned
                                    // ARGB colour with different low alpha bytes, and its text is
                                    // a light tint that wraps with a fixed 17-pixel line height.
                                    [Grid.ColumnProperty] = 0,
                                    [!TextBox.TextProperty] = new Binding("RemoteCode"),
                                    PlaceholderText = "4H2N 8QXK",
                                    FontFamily = MonoFont,
                                    LetterSpacing = 2,
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "accent" },
                                    Margin = new Thickness(8, 0, 0, 0),
                                    [!Button.CommandProperty] = new Binding("ConnectCommand"),
                                    [!IsEnabledProperty] = new Binding("!IsConnecting"),
                                    Content = IconLabel(IconPath("IconConnect", "icon"), "CONNECT", 8),
                                },
                            },
                        },
                        new Border
                        {
                            Classes = { "tile" },
                            Padding = new Thickness(12, 10, 12, 10),
                            Background = new ImmutableSolidColorBrush(0x1AFF5D5D),
                            BorderBrush = new ImmutableSolidColorBrush(0x44FF5D5D),
                            [!IsVisibleProperty] = new Binding("ConnectError") { Converter = StringConverters.IsNotNullOrEmpty },
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ConnectError"),
                                FontSize = 11.5,
                                Foreground = new ImmutableSolidColorBrush(0xFFFFC9C9),
                                TextWrapping = TextWrapping.Wrap,
                                LineHeight = 17,
                            },
                        },
                    },
                },
                new Border
                {
                    Height = 1,
                    Background = Resource<IBrush>("HairLine"),
                    Margin = new Thickness(0, 4, 0, 4),
                },
            },
        };

        // The links list and its empty-state tile share one StackPanel inside the scroller.
        // HasNoLinks decides whether the tile shows, so the view model must keep that flag
        // consistent with the contents of Links.
        var links = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new ItemsControl
                    {
                        // Each LinkRow gets its own instance of the XAML "LinkRowTemplate", built
                        // the same way as the adapter items.
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Links"),
                        ItemTemplate = new FuncDataTemplate<LinkRow>((_, _) => BuildLinkRow()),
                    },
                    new Border
                    {
                        Classes = { "tile" },
                        Padding = new Thickness(24, 34, 24, 34),
                        [!IsVisibleProperty] = new Binding("HasNoLinks"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 28, 0, 0),
                        Background = Resource<IBrush>("GlassFill"),
                        BorderBrush = Resource<IBrush>("HairLine"),
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The first empty-state line uses TextMid, and the second uses
                                    // only its "empty" class styling.
                                    Classes = { "empty" },
                                    Foreground = Resource<IBrush>("TextMid"),
                                    Text = "No remote adapters in use.",
                                },
                                new TextBlock
                                {
                                    Classes = { "empty" },
                                    Text = "Ask whoever is at the truck for their machine ID and code, then connect above.",
                                },
                            },
                        },
                    },
                },
            },
        };

        // The DockPanel's children are top, which carries Dock.Top, and links, which has no dock
        // set. As the last child, links fills whatever space top leaves.
        return new Border
        {
            Classes = { "glass" },
            Padding = new Thickness(18, 16, 18, 16),
            Child = new DockPanel { Children = { top, links } },
        };
    }

    /// <summary>
    /// Builds row 2, the activity log strip. The root row is Auto, but MaxHeight 94 on the border
    /// caps its height, so a long log scrolls inside the ScrollViewer and does not push the body
    /// up.
    /// </summary>
    private Control BuildActivity()
    {
        // The 14-pixel side margins match the body's, so the strip lines up with the edges of the
        // two cards.
        return new Border
        {
            [Grid.RowProperty] = 2,
            Classes = { "tile" },
            Margin = new Thickness(14, 10, 14, 14),
            Padding = new Thickness(14, 10, 14, 10),
            MaxHeight = 94,
            Child = new DockPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // The ACTIVITY header docks to the top with an 8-pixel gap below it, and
                        // the ScrollViewer added after it fills the rest of the strip.
                        Orientation = Orientation.Horizontal,
                        Spacing = 7,
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(0, 0, 0, 8),
                        Children =
                        {
                            IconPath("IconLog", "icon", "eyebrow"),
                            new TextBlock { Classes = { "eyebrow" }, Text = "ACTIVITY" },
                        },
                    },
                    new ScrollViewer
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Activity"),
                            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildActivityLine()),
                        },
                    },
                },
            },
        };
    }

    // The XAML's templates, found by key.
    private Control? BuildAdapterItem() => Resource<IDataTemplate>("AdapterTemplate")?.Build(null);

    /// <summary>
    /// As with the adapter item, the template is built with null data, and the lambda that calls
    /// this discards the LinkRow it receives. A missing key or a resource that is not an
    /// IDataTemplate gives null through the ?. operator.
    /// </summary>
    private Control? BuildLinkRow() => Resource<IDataTemplate>("LinkRowTemplate")?.Build(null);

    /// <summary>
    /// The template is typed for object, so every entry in Activity, whatever its type, goes
    /// through the same XAML "ActivityLineTemplate".
    /// </summary>
    private Control? BuildActivityLine() => Resource<IDataTemplate>("ActivityLineTemplate")?.Build(null);

    /// <summary>
    /// Makes a Path whose Data is the Geometry stored under key. The classes are added to it so
    /// that XAML styles can give the icon its size and colour, for example "icon" with "sm" for the
    /// mini buttons. If the key is missing, Data is null and the path draws nothing.
    /// </summary>
    private Path IconPath(string key, params string[] classes)
    {
        var path = new Path { Data = Resource<Geometry>(key) };
        path.Classes.AddRange(classes);
        return path;
    }

    /// <summary>
    /// Lays out an icon and a label in one horizontal, vertically centred row for use as button
    /// content. Callers pass a spacing of 6 for the "mini" buttons and 8 for the large buttons.
    /// </summary>
    private static StackPanel IconLabel(Path icon, string text, double spacing) =>
        new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = spacing,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                icon,
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
            },
        };

    /// <summary>
    /// Searches from this window first and falls back to the application's resources only when the
    /// window search returns null. If Application.Current is null, the fallback is null too. The
    /// "as T" cast turns a resource of the wrong type into null instead of throwing, so a caller
    /// such as Background = Resource&lt;IBrush&gt;("VoidBrush") simply gets a null brush when the
    /// key is absent.
    /// </summary>
    private T? Resource<T>(string key) where T : class =>
        (this.FindResource(key) ?? Application.Current?.FindResource(key)) as T;
}
