/*
 * Code-behind for the main window. It passes rail buttons, toolbar clicks, file drops and a key
 * shortcut on to the LiedmasterViewModel in DataContext, and does nothing when DataContext holds
 * another type. It also runs the purely visual parts: multi-select in the library list with a live
 * count, the animated library panel that opens by itself when the quick search gets text, and drag
 * reordering of plan items. Drag state lives in _dragStart and _dragItem. Mouse down sets it, the
 * first move past the system drag threshold uses it up, and the drop resolves its target by
 * walking up from the hit element to its ListBoxItem.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Lanrotor.App.ViewModels;
using Lanrotor.Domain;

namespace Lanrotor.App;

using System.Windows.Input;

public partial class MainWindow : Window
{
    /// <summary>
    /// Source of truth for toggling the panel, since the panel's width may be mid-animation.
    /// </summary>
    private bool _libOpen;
    /// <summary>
    /// Width in device-independent pixels that the panel animates to when opened; closed is 0.
    /// </summary>
    private const double LibOpenWidth = 348d;
    /// <summary>
    /// Window-relative mouse position at mouse down, compared on each move to detect the start of a
    /// drag.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Plan item armed for dragging, or null. It is cleared as soon as a drag begins, so one press
    /// starts at most one drag.
    /// </summary>
    private PlanItemVm? _dragItem;

    public MainWindow()
    {
        InitializeComponent();
        // Versteckter Shortcut zum Lieder-Massenbearbeiten. Passwortgeschuetzt.
        PreviewKeyDown += OnHiddenShortcut;
        Activated += OnWindowActivated;
    }

    // Rail-Knopf "Plan verwalten": oeffnet die Plan-Verwaltung.
    private void OnPlanManagerRail(object sender, RoutedEventArgs e)
    {
        // Rail buttons are toggle buttons used as one-shot actions; resetting IsChecked keeps them
        // from staying pressed.
        if (sender is ToggleButton tb) tb.IsChecked = false;
        if (DataContext is LiedmasterViewModel vm) vm.OpenPlanManagerCommand.Execute(null);
    }

    // Rail-Knopf "Livestream-Intro": eigenes Werkzeug als zweites Programmfenster.
    private void OnIntroBuilderRail(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton tb) tb.IsChecked = false;
        try
        {
            // Show is non-modal, so both windows stay usable; exceptions from construction or Show
            // land in the catch below.
            new IntroBuilderWindow { Owner = this }.Show();
        }
        catch (Exception ex)
        {
            // Ein fehlgeschlagener Aufbau des Werkzeugs wird gemeldet.
            MessageBox.Show(this,
                "Der Intro Builder konnte nicht geöffnet werden.\n\n" + ex.Message,
                "Livestream-Intro Builder",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// async void is forced by the event signature; an exception from the awaited call is not
    /// caught here.
    /// </summary>
    private async void OnWindowActivated(object? sender, EventArgs e)
    {
        if (DataContext is LiedmasterViewModel vm)
            await vm.OnWindowActivatedAsync();
    }

    private void CopyPlanLink_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LiedmasterViewModel vm) vm.CopyPlanLink();
    }

    private async void ReloadOpenPlan_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LiedmasterViewModel vm) await vm.ReloadOpenPlanAsync();
    }

    private void DismissPlanOutdated_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LiedmasterViewModel vm) vm.DismissPlanOutdated();
    }

    // Ctrl+Shift+M oeffnet die Lieder-Massenbearbeitung. Nach dem Passwort.
    private void OnHiddenShortcut(object sender, KeyEventArgs e)
    {
        // Needs M with both Control and Shift; other modifiers are not checked, so
        // Ctrl+Alt+Shift+M also matches. Any other key passes through untouched.
        if (e.Key != Key.M || (Keyboard.Modifiers & ModifierKeys.Control) == 0
            || (Keyboard.Modifiers & ModifierKeys.Shift) == 0) return;
        // Marked handled before the view model check, so the combination never reaches other
        // controls even without a view model.
        e.Handled = true;
        if (DataContext is not LiedmasterViewModel vm) return;
        var pw = new PasswordWindow { Owner = this };
        // Mass edit opens only when the dialog returns true; cancel or close gives false or null.
        if (pw.ShowDialog() == true) vm.OpenMassEdit();
    }

    // ---- Mehrfachauswahl in der Bibliothek ----
    // Checkbox an: mehrere Lieder markieren. Beim Abschalten faellt die Auswahl
    // weg und die Liste waehlt wieder einzeln.
    private void MultiSelect_Checked(object sender, RoutedEventArgs e)
    {
        LibraryList.SelectionMode = SelectionMode.Multiple;
        UpdateSelectionCount();
    }

    private void MultiSelect_Unchecked(object sender, RoutedEventArgs e)
    {
        // Cleared first so that switching back to Single mode never leaves several items selected.
        LibraryList.SelectedItems.Clear();
        LibraryList.SelectionMode = SelectionMode.Single;
        UpdateSelectionCount();
    }

    private void Library_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateSelectionCount();

    private void UpdateSelectionCount()
    {
        // Guards calls made during InitializeComponent, when Checked or SelectionChanged can fire
        // before these named elements exist.
        if (SelCountText is null || DeleteSelectedButton is null) return;
        int n = LibraryList.SelectedItems.Count;
        SelCountText.Text = $"{n} ausgewählt";
        DeleteSelectedButton.Content = $"Löschen ({n})";
        // With 3 selected this shows "3 ausgewählt" and "Löschen (3)"; at 0 the button is
        // disabled.
        DeleteSelectedButton.IsEnabled = n > 0;
    }

    private void SelectAllLibrary_Click(object sender, RoutedEventArgs e)
        => LibraryList.SelectAll();

    private void ResetFilters_Click(object sender, RoutedEventArgs e)
        => (DataContext as LiedmasterViewModel)?.ResetFilters();

    private async void DeleteSelectedLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LiedmasterViewModel vm) return;
        // OfType drops selected entries that are not Song; an empty list is still passed on.
        var songs = LibraryList.SelectedItems.OfType<Song>().ToList();
        await vm.DeleteSongsAsync(songs);
    }

    // Liederliste ein-/ausklappen. Nur die Breite des Panels wird animiert.
    private void ToggleLibrary(object sender, RoutedEventArgs e) => SetLibrary(!_libOpen);

    private void SetLibrary(bool open)
    {
        _libOpen = open;
        LibToggle.IsChecked = open;
        // The header search is hidden while the open panel shows its own search box.
        HeaderSearch.Visibility = open ? Visibility.Collapsed : Visibility.Visible;

        double target = open ? LibOpenWidth : 0;
        // Starts from ActualWidth, so reversing mid-animation continues from the current width
        // without a jump.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(
            LibraryPanel.ActualWidth, target, TimeSpan.FromMilliseconds(190))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        // After it finishes, the animation keeps holding Width and overrides any local Width
        // value.
        LibraryPanel.BeginAnimation(FrameworkElement.WidthProperty, anim);

        if (open)
        {
            // Nach dem Fokus den Cursor ans Ende stellen.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Background priority delays focusing until pending layout has run and the search
                // box can take focus.
                LibrarySearch.Focus();
                LibrarySearch.CaretIndex = LibrarySearch.Text.Length;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    // Sobald im Schnellfeld getippt wird, die Liste aufklappen — sonst sieht man
    // nichts von dem, wonach man sucht.
    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Only opens, never closes: clearing the text leaves the panel as it is.
        if (SearchBox.Text.Length > 0 && !_libOpen) SetLibrary(true);
    }

    // Rail-Knopf "Einstellungen": oeffnet die Einstellungen.
    private void OnSettingsRail(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton tb) tb.IsChecked = false;
        (DataContext as LiedmasterViewModel)?.OpenSettings();
    }

    // Einfacher Klick in die Folienleiste aktiviert die ausgewaehlte Folie.
    private void Folien_Click(object sender, MouseButtonEventArgs e)
    {
        // Acts on whatever SelectedSlide is after the click, and does nothing when none is
        // selected.
        if (DataContext is LiedmasterViewModel vm && vm.SelectedSlide != null)
            vm.ActivateSlide(vm.SelectedSlide);
    }

    // Dateien aufs Fenster ziehen: CCLI-Import.
    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, shown with the copy cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // The FileDrop format yields an array of file paths, which goes to the CCLI import
        // unchanged.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        if (DataContext is LiedmasterViewModel vm) vm.ImportCcliPaths(files);
    }

    // Plan umsortieren per Ziehen.
    //
    // Die Preview-Ereignisse der Liste liefern den Eintrag ueber den DataContext
    // des ListBoxItem unter der Quelle.
    private void Plan_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Auf Schaltflaechen im Eintrag soll kein Ziehen anspringen —
        // diese Klicks gehoeren dem Eintrag, nicht der Umsortierung.
        if (IsOverInteractive(e.OriginalSource as DependencyObject)) { _dragItem = null; return; }

        // GetPosition(null) is window-relative, matching the coordinates read in Plan_MouseMove.
        _dragStart = e.GetPosition(null);
        // Null when the press lands outside any item, which leaves nothing armed.
        _dragItem = ItemUnder(e.OriginalSource as DependencyObject);
    }

    private void Plan_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _dragItem == null) return;
        var p = e.GetPosition(null);
        // The drag starts once either axis reaches its system threshold. With a threshold of 4,
        // moving 2 px across and 5 px down starts it.
        if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
         && Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var item = _dragItem;
        _dragItem = null;
        // The payload is keyed by the PlanItemVm type, which Plan_DragOver and Plan_Drop look up.
        DragDrop.DoDragDrop(PlanList, new DataObject(typeof(PlanItemVm), item), DragDropEffects.Move);
    }

    private void Plan_DragOver(object sender, DragEventArgs e)
    {
        // Data without a PlanItemVm, such as files, is refused over the plan list.
        e.Effects = e.Data.GetDataPresent(typeof(PlanItemVm))
            ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Plan_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(PlanItemVm)) is not PlanItemVm source) return;
        if (DataContext is not LiedmasterViewModel vm) return;

        // Null when dropped outside any item, for example below the last entry; MovePlanItem gets
        // that null as is.
        var target = ItemUnder(e.OriginalSource as DependencyObject);
        vm.MovePlanItem(source, target);
        e.Handled = true;
    }

    // Den Plan-Eintrag des ListBoxItem holen, in dem die Quelle liegt.
    private static PlanItemVm? ItemUnder(DependencyObject? src)
    {
        // Climbs until a ListBoxItem or the tree root is reached; with no ListBoxItem the result
        // is null.
        while (src != null && src is not ListBoxItem)
            src = ParentOf(src);
        return (src as ListBoxItem)?.DataContext as PlanItemVm;
    }

    // Klick auf eine Schaltflaeche innerhalb des markierten Eintrags.
    private static bool IsOverInteractive(DependencyObject? src)
    {
        while (src != null && src is not ListBoxItem)
        {
            // Any ButtonBase between the source and its ListBoxItem counts, including toggle
            // buttons and checkboxes; the climb stops at the ListBoxItem itself.
            if (src is ButtonBase) return true;
            src = ParentOf(src);
        }
        return false;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements, such as text
    /// content elements, are climbed through their logical parent.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject obj)
        => obj is System.Windows.Media.Visual || obj is System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(obj)
            : LogicalTreeHelper.GetParent(obj);
}
