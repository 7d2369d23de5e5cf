// Stands in for the phone's screen and touch: reads the page that is shown as lines of text
// (title, toolbar, labels, fields with their values, buttons, switches, list rows) and carries
// out touches on it the way the platform would raise them (taps, typing, switches, pickers,
// swipe actions, drag and drop, slides).
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ZennoRa.Phone;

public sealed class Screen
{
    /// <summary>One thing on the screen.</summary>
    public sealed class Item
    {
        public Element Element;
        public string Text;
        public string Line;
        public Row Row;
    }

    /// <summary>A row of a list, with the list that holds it.</summary>
    public sealed class Row
    {
        public Element List;
        public object Data;
        public Cell Cell;
        public View View;
        public int Index;
        public int Group;
    }

    private static readonly ConditionalWeakTable<object, View> CollectionViews = new();
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static readonly ConditionalWeakTable<Cell, object> Appeared = new();

    /// <summary>
    /// Raises the appearing events of the list rows now on the screen, once a row, as the
    /// platform's list does when it shows a cell (the cell's OnAppearing, the list's ItemAppearing).
    /// </summary>
    public static void Appear(Page page)
    {
        foreach (var row in Read(page).Select(i => i.Row).Where(r => r?.Cell != null && r.List is ListView).Distinct().ToList())
        {
            if (Appeared.TryGetValue(row.Cell, out _)) continue;
            Appeared.Add(row.Cell, null);
            row.Cell.SendAppearing();
            ((ListView)row.List).SendCellAppearing(row.Cell);
        }
    }

    /// <summary>Everything that is shown on the page, in reading order.</summary>
    public static List<Item> Read(Page page)
    {
        var items = new List<Item>();
        if (page == null) return items;
        foreach (var tool in page.ToolbarItems)
            items.Add(new Item { Element = tool, Text = tool.Text, Line = $"[{tool.Text}] (toolbar)" });
        Walk(page, items, null);
        return items;
    }

    public static string Show(Page page)
    {
        var lines = new List<string> { $"== {page?.GetType().Name}{(string.IsNullOrEmpty(page?.Title) ? "" : ": " + page.Title)} ==" };
        Row lastRow = null;
        var rowText = new List<string>();
        void FlushRow()
        {
            if (lastRow != null) lines.Add($"  row {lastRow.Index}: {string.Join(" | ", rowText)}");
            rowText.Clear();
            lastRow = null;
        }
        foreach (var item in Read(page))
        {
            if (item.Row != null)
            {
                if (item.Row != lastRow) FlushRow();
                lastRow = item.Row;
                if (!string.IsNullOrWhiteSpace(item.Line)) rowText.Add(item.Line);
                continue;
            }
            FlushRow();
            if (!string.IsNullOrWhiteSpace(item.Line)) lines.Add(item.Line);
        }
        FlushRow();
        return string.Join(Environment.NewLine, lines);
    }

    private static void Walk(Element element, List<Item> items, Row row)
    {
        if (element is VisualElement visual && !visual.IsVisible) return;
        var line = Describe(element);
        if (line != null)
            items.Add(new Item { Element = element, Text = TextOf(element), Line = (Tappable(element) ? "*" : "") + line, Row = row });
        else if (Tappable(element) && element is View && !HasText(element))
            items.Add(new Item { Element = element, Text = AreaImage(element), Line = AreaImage(element) is { } image ? $"*(tap area {image})" : "*(tap area)", Row = row });

        switch (element)
        {
            case ListView list:
                WalkList(list, items);
                return;
            case ItemsView collection:
                WalkCollection(collection, items);
                return;
            case SwipeView swipe:
                Walk(swipe.Content, items, row);
                var actions = SwipeActions(swipe).Select(a => a.Text).ToList();
                if (actions.Count > 0)
                    items.Add(new Item { Element = swipe, Line = $"(swipe: {string.Join(", ", actions)})", Row = row });
                return;
        }
        foreach (var child in Children(element))
            Walk(child, items, row);
    }

    private static IEnumerable<Element> Children(Element element) => element switch
    {
        ContentPage page => new[] { page.Content },
        ScrollView scroll => new[] { scroll.Content },
        ContentView view => new[] { view.Content },
        Border border => new[] { border.Content },
        Layout layout => layout.Children.OfType<Element>(),
        _ => ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>(),
    } is var children ? children.Where(c => c != null) : Enumerable.Empty<Element>();

    private static void WalkList(ListView list, List<Item> items)
    {
        var templated = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
        var index = 0;
        foreach (var (cell, group) in Cells(list, templated))
        {
            var row = new Row { List = list, Cell = cell, Data = cell.BindingContext, Index = index++, Group = group };
            var before = items.Count;
            switch (cell)
            {
                case ViewCell viewCell when viewCell.View != null:
                    row.View = viewCell.View;
                    Walk(viewCell.View, items, row);
                    break;
                case TextCell textCell:
                    items.Add(new Item { Element = cell, Text = textCell.Text, Line = textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " / " + textCell.Detail), Row = row });
                    break;
                case SwitchCell switchCell:
                    items.Add(new Item { Element = cell, Text = switchCell.Text, Line = $"{switchCell.Text} <{(switchCell.On ? "on" : "off")}>", Row = row });
                    break;
            }
            if (items.Count == before && cell is not ViewCell { View.IsVisible: false })
                items.Add(new Item { Element = cell, Text = cell.BindingContext?.ToString(), Line = cell.BindingContext?.ToString(), Row = row });
            if (cell.ContextActions.Count > 0)
                items.Add(new Item { Element = cell, Line = $"(swipe: {string.Join(", ", cell.ContextActions.Select(a => a.Text))})", Row = row });
        }
    }

    private static IEnumerable<(Cell, int)> Cells(ListView list, ITemplatedItemsList<Cell> templated)
    {
        if (!list.IsGroupingEnabled)
        {
            for (var i = 0; i < ((IList)templated).Count; i++)
                yield return (templated[i], 0);
            yield break;
        }
        for (var g = 0; g < ((IList)templated).Count; g++)
        {
            var group = templated.GetGroup(g);
            for (var i = 0; i < ((IList)group).Count; i++)
                yield return (group[i], g);
        }
    }

    private static void WalkCollection(ItemsView collection, List<Item> items)
    {
        if (collection.ItemsSource == null) return;
        var index = 0;
        foreach (var data in Flatten(collection.ItemsSource))
        {
            var row = new Row { List = collection, Data = data, Index = index++ };
            if (!CollectionViews.TryGetValue(data, out var view))
            {
                var template = collection.ItemTemplate is DataTemplateSelector selector
                    ? selector.SelectTemplate(data, collection)
                    : collection.ItemTemplate;
                view = template?.CreateContent() as View ?? new Label { Text = data?.ToString() };
                view.BindingContext = data;
                view.Parent = collection;
                CollectionViews.AddOrUpdate(data, view);
            }
            row.View = view;
            Walk(view, items, row);
        }
    }

    private static IEnumerable<object> Flatten(IEnumerable source)
    {
        foreach (var item in source)
        {
            if (item is IEnumerable group and not string)
                foreach (var inner in group) yield return inner;
            else
                yield return item;
        }
    }

    private static string Describe(Element element) => element switch
    {
        Button b => $"[{b.Text}]",
        ImageButton ib => $"[image {Source(ib.Source)}]",
        Label l when !string.IsNullOrWhiteSpace(LabelText(l)) => LabelText(l),
        Entry e => $"{{{e.Placeholder}}}: \"{(e.IsPassword && !string.IsNullOrEmpty(e.Text) ? new string('*', e.Text.Length) : e.Text)}\"{(e.IsEnabled ? "" : " (read only)")}",
        Editor ed => $"{{{ed.Placeholder}}}: \"{ed.Text}\"",
        SearchBar s => $"{{search {s.Placeholder}}}: \"{s.Text}\"",
        Switch sw => $"<{(sw.IsToggled ? "on" : "off")}>",
        CheckBox c => c.IsChecked ? "[x]" : "[ ]",
        RadioButton r => $"({(r.IsChecked ? "o" : " ")}) {r.Content}",
        DatePicker d => $"date: {d.Date:yyyy-MM-dd}",
        TimePicker t => $"time: {t.Time:hh\\:mm}",
        Picker p => $"pick {p.Title}: {(p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "-")}",
        Slider sl => $"slider {sl.Value}",
        Image i when Tappable(i) => $"[image {Source(i.Source)}]",
        ActivityIndicator a when a.IsRunning => "(busy)",
        _ => null,
    };

    private static string LabelText(Label label) =>
        label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

    private static string Source(ImageSource source) => source switch
    {
        FileImageSource file => file.File,
        UriImageSource uri => uri.Uri?.ToString(),
        null => "",
        _ => source.GetType().Name,
    };

    private static string TextOf(Element element) => element switch
    {
        Button b => b.Text,
        ImageButton ib => Source(ib.Source),
        Label l => LabelText(l),
        Entry e => e.Placeholder,
        Editor ed => ed.Placeholder,
        SearchBar s => s.Placeholder,
        Image i => Source(i.Source),
        Picker p => p.Title,
        RadioButton r => r.Content?.ToString(),
        _ => element.AutomationId,
    };

    /// <summary>The file of the first image inside a tap area (e.g. the burger icon), so it can be tapped by it.</summary>
    private static string ImageIn(Element element) =>
        Children(element).Select(c => c is Image { IsVisible: true } i ? Source(i.Source) : c is View ? ImageIn(c) : null).FirstOrDefault(s => !string.IsNullOrEmpty(s));

    /// <summary>
    /// The picture a finger sees on an empty tap area: one inside it, else the one it is laid over
    /// (a picture in the same layout, when that layout shows no text).
    /// </summary>
    private static string AreaImage(Element element) =>
        ImageIn(element) ?? (element.Parent is Layout layout && !HasText(layout) ? ImageIn(layout) : null);

    private static bool HasText(Element element) =>
        element is View view && Children(view).Any(c => Describe(c) != null || HasText(c));

    private static bool Tappable(Element element) =>
        element is View view && view.GestureRecognizers.Any(g => g is TapGestureRecognizer);

    /// <summary>The first item whose text is the given one, else the first that contains it.</summary>
    public static Item Find(List<Item> items, string text, Func<Item, bool> where = null)
    {
        where ??= _ => true;
        var candidates = items.Where(i => i.Text != null && where(i)).ToList();
        var index = 0;
        var hash = text.LastIndexOf('#');
        if (hash > 0 && int.TryParse(text[(hash + 1)..], out index))
            text = text[..hash];
        var exact = candidates.Where(i => string.Equals(i.Text.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        var matches = exact.Count > 0 ? exact : candidates.Where(i => i.Text.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0 && int.TryParse(text, out var rowIndex))
            matches = items.Where(i => i.Row != null && i.Row.Index == rowIndex).Take(1).ToList();
        return index < matches.Count ? matches[index] : null;
    }

    /// <summary>Taps an item as a finger would: the control itself, else the nearest tap area around it, else its list row.</summary>
    public static bool Tap(Item item)
    {
        switch (item.Element)
        {
            case ToolbarItem tool:
                ((IMenuItemController)tool).Activate();
                return true;
            case Button button when button.IsEnabled:
                ((IButtonController)button).SendClicked();
                return true;
            case ImageButton imageButton when imageButton.IsEnabled:
                ((IButtonController)imageButton).SendClicked();
                return true;
            case CheckBox check:
                check.IsChecked = !check.IsChecked;
                return true;
            case Switch toggle:
                toggle.IsToggled = !toggle.IsToggled;
                return true;
            case RadioButton radio:
                radio.IsChecked = true;
                return true;
        }
        for (var element = item.Element; element != null && element is not Page; element = element.Parent)
        {
            if (element is View view && view.IsEnabled)
            {
                var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                if (taps.Count > 0)
                {
                    foreach (var tap in taps) SendTapped(tap, view);
                    return true;
                }
            }
            if (OverlayTapArea(element) is { } overlay)
            {
                foreach (var tap in overlay.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) SendTapped(tap, overlay);
                return true;
            }
            if (item.Row != null && (element == item.Row.View || element == item.Row.Cell)) break;
        }
        return item.Row != null && TapRow(item.Row);
    }

    /// <summary>
    /// A finger on an element lands on the empty tap area laid over it: a sibling in an absolute
    /// layout or grid with a tap gesture and no text, preferring the one whose layout bounds hold
    /// the element's centre.
    /// </summary>
    private static View OverlayTapArea(Element element)
    {
        if (element is not View view || element.Parent is not (AbsoluteLayout or Grid) || element.Parent is not Layout layout) return null;
        var areas = layout.Children.OfType<View>().Where(v => v != view && v.IsVisible && v.IsEnabled && Tappable(v) && !HasText(v)).ToList();
        if (areas.Count == 0 || layout is not AbsoluteLayout) return areas.FirstOrDefault();
        var bounds = AbsoluteLayout.GetLayoutBounds(view);
        var centre = new Point(bounds.X + Math.Max(bounds.Width, 0) / 2, bounds.Y + Math.Max(bounds.Height, 0) / 2);
        // An area beside the element (not over its centre) takes the touch only when nothing around the element has a tap of its own.
        return areas.FirstOrDefault(a => AbsoluteLayout.GetLayoutBounds(a) is var r && centre.X >= r.X && centre.Y >= r.Y
            && (r.Width < 0 || centre.X <= r.X + r.Width) && (r.Height < 0 || centre.Y <= r.Y + r.Height))
            ?? (Ancestors(layout).OfType<View>().Any(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) ? null : areas[0]);
    }

    private static void SendTapped(TapGestureRecognizer tap, View view)
    {
        var send = typeof(TapGestureRecognizer).GetMethods(Any).First(m => m.Name == "SendTapped");
        var args = send.GetParameters().Select((p, i) => i == 0 ? (object)view : null).ToArray();
        send.Invoke(tap, args);
    }

    private static bool TapRow(Row row)
    {
        switch (row.List)
        {
            case ListView list:
                var notify = typeof(ListView).GetMethods(Any).FirstOrDefault(m => m.Name == "NotifyRowTapped" && m.GetParameters().Length == 3
                    && m.GetParameters()[2].ParameterType == typeof(Cell));
                var inGroup = list.IsGroupingEnabled ? IndexInGroup(list, row) : row.Index;
                notify.Invoke(list, new object[] { row.Group, inGroup, row.Cell });
                return true;
            case SelectableItemsView selectable:
                if (selectable.SelectionMode == SelectionMode.Multiple)
                {
                    if (selectable.SelectedItems.Contains(row.Data)) selectable.SelectedItems.Remove(row.Data);
                    else selectable.SelectedItems.Add(row.Data);
                }
                else
                {
                    selectable.SelectedItem = row.Data;
                }
                return true;
        }
        return false;
    }

    private static int IndexInGroup(ListView list, Row row)
    {
        var group = ((ITemplatedItemsView<Cell>)list).TemplatedItems.GetGroup(row.Group);
        for (var i = 0; i < ((IList)group).Count; i++)
            if (group[i] == row.Cell) return i;
        return row.Index;
    }

    /// <summary>
    /// The input field named by its placeholder, or the field that belongs to a label with that
    /// text: the one field in the nearest layout around the label that holds any (a field's
    /// element holds its caption and its entry, whether the entry stands above or below it). An
    /// entry still hidden there (shown once its caption is tapped) can't be typed into, nor can
    /// another field be typed into in its stead.
    /// </summary>
    public static Item FindField(List<Item> items, string name)
    {
        static bool IsField(Item i) => i.Element is Entry or Editor or SearchBar;
        var field = Find(items, name, IsField);
        if (field != null) return field;
        var label = Find(items, name, i => !IsField(i));
        if (label == null) return null;
        foreach (var layout in Ancestors(label.Element).Skip(1))
        {
            var own = ((IVisualTreeElement)layout).GetVisualTreeDescendants().Where(e => e is Entry or Editor or SearchBar).ToList();
            var shown = items.Where(i => own.Contains(i.Element)).ToList();
            if (own.Count > 0) return shown.Count == 1 ? shown[0] : null;
        }
        return null;
    }

    /// <summary>Types into a field as the keyboard does: focus, the text, then focus leaves.</summary>
    public static void Type(Item field, string text)
    {
        var view = (InputView)(field.Element as InputView ?? (object)field.Element);
        SetFocus(view, true);
        view.Text = text;
        SetFocus(view, false);
    }

    /// <summary>The keyboard's Enter/Done key on a field.</summary>
    public static void Enter(Item field)
    {
        switch (field.Element)
        {
            case Entry entry:
                ((IEntryController)entry).SendCompleted();
                break;
            case SearchBar search:
                ((ISearchBarController)search).OnSearchButtonPressed();
                break;
            case Editor editor:
                typeof(Editor).GetMethod("SendCompleted", Any)?.Invoke(editor, null);
                break;
        }
    }

    private static void SetFocus(VisualElement view, bool focused)
    {
        var key = typeof(VisualElement).GetField("IsFocusedPropertyKey", Any)?.GetValue(null) as BindablePropertyKey;
        if (key != null) view.SetValue(key, focused);
    }

    /// <summary>Runs a row's swipe action (a context menu item or a swipe item) by its text.</summary>
    public static bool Swipe(Item item, string action)
    {
        for (var element = item.Element; element != null && element is not Page; element = element.Parent)
        {
            if (element is SwipeView swipe)
            {
                var swipeItem = SwipeActions(swipe).FirstOrDefault(a => string.Equals(a.Text, action, StringComparison.OrdinalIgnoreCase)).Item;
                if (swipeItem != null)
                {
                    swipeItem.OnInvoked();
                    return true;
                }
            }
        }
        var cell = item.Row?.Cell ?? item.Element as Cell;
        var menu = cell?.ContextActions.FirstOrDefault(m => string.Equals(m.Text, action, StringComparison.OrdinalIgnoreCase));
        if (menu == null) return false;
        ((IMenuItemController)menu).Activate();
        return true;
    }

    /// <summary>The swipe actions a finger can reveal on a row: visible swipe items, by their text or the text their view shows.</summary>
    private static IEnumerable<(string Text, Microsoft.Maui.Controls.ISwipeItem Item)> SwipeActions(SwipeView swipe) =>
        swipe.LeftItems.Concat(swipe.RightItems).Concat(swipe.TopItems).Concat(swipe.BottomItems)
            .Select(i => i switch
            {
                SwipeItem { IsVisible: true } s => (s.Text, (Microsoft.Maui.Controls.ISwipeItem)s),
                SwipeItemView { IsVisible: true } v => (FirstText(v), v),
                _ => (null, null),
            })
            .Where(a => a.Item1 != null);

    private static string FirstText(Element element)
    {
        var items = new List<Item>();
        Walk(element, items, null);
        return items.Select(i => i.Text).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
    }

    /// <summary>Pulls a list down to refresh it: the first list with pull-to-refresh on the page (a RefreshView or a ListView).</summary>
    public static bool Refresh(Page page)
    {
        var list = new List<Element>();
        void Collect(Element element)
        {
            if (element is VisualElement { IsVisible: false }) return;
            if (element is RefreshView { IsEnabled: true } or ListView { IsPullToRefreshEnabled: true }) list.Add(element);
            foreach (var child in Children(element)) Collect(child);
        }
        if (page != null) Collect(page);
        switch (list.FirstOrDefault())
        {
            case RefreshView refresh:
                refresh.IsRefreshing = true;
                return true;
            case ListView listView:
                ((IListViewController)listView).SendRefreshing();
                return true;
        }
        return false;
    }

    /// <summary>Drags an item onto another, as the drag and drop gestures raise it.</summary>
    public static bool Drag(Item from, Item onto)
    {
        var dragView = Ancestors(from.Element).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<DragGestureRecognizer>().Any());
        var dropView = Ancestors(onto.Element).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<DropGestureRecognizer>().Any());
        if (dragView == null || dropView == null) return false;
        var drag = dragView.GestureRecognizers.OfType<DragGestureRecognizer>().First();
        var drop = dropView.GestureRecognizers.OfType<DropGestureRecognizer>().First();
        var starting = (DragStartingEventArgs)Invoke(drag, "SendDragStarting", dragView, null, null);
        if (starting == null || starting.Cancel) return false;
        var data = starting.Data;
        Invoke(drop, "SendDragOver", new DragEventArgs(data));
        var dropTask = Invoke(drop, "SendDrop", new DropEventArgs(data.View)) as Task;
        dropTask?.GetAwaiter().GetResult();
        Invoke(drag, "SendDropCompleted", new DropCompletedEventArgs());
        return true;
    }

    /// <summary>Slides a pan area (a slider to submit) all the way to the right.</summary>
    /// <summary>Drags the map on the page so that the place is at its centre, keeping the zoom.</summary>
    public static bool Pan(Page page, double latitude, double longitude)
    {
        var map = page == null ? null : ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.Maps.Map>().FirstOrDefault();
        if (map?.VisibleRegion == null) return false;
        map.MoveToRegion(new Microsoft.Maui.Maps.MapSpan(new Location(latitude, longitude), map.VisibleRegion.LatitudeDegrees, map.VisibleRegion.LongitudeDegrees));
        return true;
    }

    public static bool Slide(Item item)
    {
        // A slider (slide to submit) with its caption beside it: the thumb is dragged to the end.
        if ((item.Element as Slider ?? (item.Element.Parent as Layout)?.Children.OfType<Slider>().FirstOrDefault()) is { } slider)
        {
            ((ISlider)slider).DragStarted();
            slider.Value = slider.Maximum;
            ((ISlider)slider).DragCompleted();
            return true;
        }
        var view = Ancestors(item.Element).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<PanGestureRecognizer>().Any());
        if (view == null) return false;
        var pan = view.GestureRecognizers.OfType<PanGestureRecognizer>().First();
        var width = view.Width > 0 ? view.Width : (view.WidthRequest > 0 ? view.WidthRequest : 400);
        Invoke(pan, "SendPanStarted", view, pan.TouchPoints);
        for (var x = 0.0; x <= width * 1.5; x += width / 10)
            Invoke(pan, "SendPan", view, x, 0.0, pan.TouchPoints);
        Invoke(pan, "SendPanCompleted", view, pan.TouchPoints);
        return true;
    }

    private static IEnumerable<Element> Ancestors(Element element)
    {
        for (; element != null; element = element.Parent) yield return element;
    }

    private static object Invoke(object target, string name, params object[] args)
    {
        var method = target.GetType().GetMethods(Any).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
        if (method == null) return null;
        var parameters = method.GetParameters();
        var converted = args.Select((a, i) => a is IConvertible && parameters[i].ParameterType != a.GetType() && parameters[i].ParameterType.IsPrimitive
            ? Convert.ChangeType(a, parameters[i].ParameterType) : a).ToArray();
        return method.Invoke(target, converted);
    }

    /// <summary>Sets a picker, date or time field (found by its title or the label before it).</summary>
    public static bool Pick(List<Item> items, string name, string value)
    {
        static bool IsPicker(Item i) => i.Element is Picker or DatePicker or TimePicker;
        var field = Find(items, name, IsPicker);
        if (field == null)
        {
            var label = Find(items, name, i => !IsPicker(i));
            // A field that shows a label over hidden pickers (their dialogs open on a tap; a date dialog may be
            // followed by a time dialog: "2026-12-01 14:30").
            var hidden = Ancestors(label?.Element).Skip(1).Take(3).OfType<Layout>().Select(l => ((IVisualTreeElement)l).GetVisualTreeDescendants().OfType<VisualElement>()
                .Where(c => c is DatePicker or TimePicker && !c.IsVisible).ToList()).FirstOrDefault(p => p.Count > 0);
            if (hidden != null)
                return value.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(part => hidden.FirstOrDefault(c => part.Contains(':') ? c is TimePicker : c is DatePicker) is Element picker
                    && Pick(new List<Item> { new() { Element = picker, Text = "" } }, "", part));
            field = label == null ? null : items.Skip(items.IndexOf(label) + 1).FirstOrDefault(IsPicker);
        }
        switch (field?.Element)
        {
            case Picker picker:
                var index = picker.Items.ToList().FindIndex(i => string.Equals(i, value, StringComparison.OrdinalIgnoreCase));
                if (index < 0) index = picker.Items.ToList().FindIndex(i => i.Contains(value, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return false;
                picker.SelectedIndex = index;
                return true;
            case DatePicker date:
                SetFocus(date, true);
                date.Date = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                SetFocus(date, false);
                return true;
            case TimePicker time:
                SetFocus(time, true);
                time.Time = TimeSpan.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                SetFocus(time, false);
                return true;
        }
        return false;
    }
}
