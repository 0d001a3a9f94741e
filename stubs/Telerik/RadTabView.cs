// Stands in for Telerik UI for .NET MAUI's RadTabView: a row of header buttons, one per item, and the
// chosen item's content; a disabled item can't be chosen.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Telerik.Maui.Controls;

public enum TabViewHeaderPosition
{
    Top,
    Bottom
}

[ContentProperty(nameof(Content))]
public class TabViewItem : BindableObject
{
    public static readonly BindableProperty HeaderTextProperty =
        BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(TabViewItem), string.Empty);

    public static readonly BindableProperty ContentProperty =
        BindableProperty.Create(nameof(Content), typeof(View), typeof(TabViewItem));

    public static readonly BindableProperty IsEnabledProperty =
        BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(TabViewItem), true);

    public string HeaderText
    {
        get => (string)GetValue(HeaderTextProperty);
        set => SetValue(HeaderTextProperty, value);
    }

    public View? Content
    {
        get => (View?)GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public bool IsEnabled
    {
        get => (bool)GetValue(IsEnabledProperty);
        set => SetValue(IsEnabledProperty, value);
    }
}

[ContentProperty(nameof(Items))]
public class RadTabView : ContentView
{
    private readonly Grid _layout = new() { RowDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
    private readonly HorizontalStackLayout _header = new() { HorizontalOptions = LayoutOptions.Center };
    private readonly ContentView _contentHost = new();
    private readonly Dictionary<TabViewItem, Button> _headerButtons = new();
    private TabViewHeaderPosition _headerPosition = TabViewHeaderPosition.Top;
    private TabViewItem? _selectedItem;

    public RadTabView()
    {
        _layout.Add(_contentHost);
        _layout.Add(_header);
        PlaceHeader();
        Content = _layout;
        Items.CollectionChanged += OnItemsChanged;
    }

    public ObservableCollection<TabViewItem> Items { get; } = new();

    public TabViewHeaderPosition HeaderPosition
    {
        get => _headerPosition;
        set
        {
            _headerPosition = value;
            PlaceHeader();
        }
    }

    // Swiping is not simulated; the header buttons are the only way to change tab.
    public bool IsContentSwipeEnabled { get; set; } = true;

    private void PlaceHeader()
    {
        var headerAtBottom = _headerPosition == TabViewHeaderPosition.Bottom;
        _layout.RowDefinitions[0].Height = headerAtBottom ? GridLength.Star : GridLength.Auto;
        _layout.RowDefinitions[1].Height = headerAtBottom ? GridLength.Auto : GridLength.Star;
        Grid.SetRow(_header, headerAtBottom ? 1 : 0);
        Grid.SetRow(_contentHost, headerAtBottom ? 0 : 1);
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only added items get header buttons and handlers. A removed item keeps its button,
        // whereas Telerik's RadTabView drops a removed item's header.
        foreach (TabViewItem item in e.NewItems ?? Array.Empty<TabViewItem>())
        {
            var button = new Button { Text = item.HeaderText, IsEnabled = item.IsEnabled };
            button.Clicked += (_, _) => Select(item);
            item.PropertyChanged += OnItemPropertyChanged;
            _headerButtons[item] = button;
            _header.Add(button);
        }

        if (_selectedItem is null && Items.Count > 0)
            Select(Items[0]);
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var item = (TabViewItem)sender!;
        var button = _headerButtons[item];
        button.Text = item.HeaderText;
        button.IsEnabled = item.IsEnabled;
        if (item == _selectedItem)
            _contentHost.Content = item.Content;
    }

    private void Select(TabViewItem item)
    {
        if (!item.IsEnabled)
            return;

        _selectedItem = item;
        _contentHost.Content = item.Content;
    }
}
