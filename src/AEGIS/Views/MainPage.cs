/*
 * Small helpers each create one control and bind one of its properties to a path. Because the view
 * model is the page's DataContext, every path not under an explicit DataContext names a view model
 * member. Which chooser, step marker and panel is visible is decided entirely by Visibility
 * properties on the view model, so the page keeps no workflow state of its own. The one part built
 * at run time is the deployment selection tree, recreated from the category collection with each
 * check box bound to its own node. Local environment discovery starts once, on the first Loaded.
 */
using AEGIS.Models;
using AEGIS.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;

namespace AEGIS.Views;

/// <summary>
/// The program's one page, built in code: the mode chooser, the license line, the five workflow
/// steps and one panel per step, all bound to MainPageViewModel.
/// </summary>
public sealed class MainPage : Page
{
    /// <summary>
    /// Item template for assessment findings, parsed at run time. Each row binds Status, Category
    /// and Item by name on a bold line, then Message wrapped below, then Expected and Actual side
    /// by side.
    /// </summary>
    private const string FindingTemplate =
        "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Margin='0,4'>" +
        "<StackPanel Orientation='Horizontal' Spacing='8'><TextBlock FontWeight='SemiBold' Text='{Binding Status}'/>" +
        "<TextBlock FontWeight='SemiBold' Text='{Binding Category}'/><TextBlock FontWeight='SemiBold' Text='{Binding Item}'/></StackPanel>" +
        "<TextBlock TextWrapping='Wrap' Text='{Binding Message}'/>" +
        "<StackPanel Orientation='Horizontal' Spacing='8'><TextBlock Text='Expected:'/><TextBlock Text='{Binding Expected}'/>" +
        "<TextBlock Text='Actual:'/><TextBlock Text='{Binding Actual}'/></StackPanel></StackPanel></DataTemplate>";

    private readonly MainPageViewModel _viewModel = new();
    /// <summary>
    /// Holds the selection tree. It stays in the layout, and only its children are replaced by
    /// RebuildSelectionTree.
    /// </summary>
    private readonly StackPanel _selectionTree = new() { Spacing = 4 };

    public MainPage()
    {
        DataContext = _viewModel;
        // The tree is rebuilt from scratch on any add, remove or reset of the categories, and it
        // stays empty until the first such change.
        _viewModel.DeploymentSelectionCategories.CollectionChanged += (_, _) => RebuildSelectionTree();
        Loaded += OnLoaded;

        Content = new ScrollViewer
        {
            Content = Stack(
                24,
                new TextBlock { Text = "AEGIS", FontSize = 28 },
                Text(nameof(MainPageViewModel.LocalEnvironmentSummary)),
                Row(
                    Show(nameof(MainPageViewModel.FreeEvaluationNoticeVisibility), new TextBlock { Text = "FREE EVALUATION" }),
                    Show(nameof(MainPageViewModel.LicensedNoticeVisibility), new TextBlock { Text = "LICENSED" }),
                    Text(nameof(MainPageViewModel.LicenseStatusText)),
                    Show(nameof(MainPageViewModel.UnlicensedButtonVisibility), Command("Import license", nameof(MainPageViewModel.ImportLicenseCommand)))),
                Bind(new ProgressBar(), ProgressBar.IsIndeterminateProperty, nameof(MainPageViewModel.IsBusy)),
                Show(
                    nameof(MainPageViewModel.WorkflowModeSelectionVisibility),
                    Row(
                        Command("Deploy", nameof(MainPageViewModel.ChooseDeployModeCommand)),
                        Command("Recover", nameof(MainPageViewModel.ChooseRecoverModeCommand)))),
                Show(
                    nameof(MainPageViewModel.WorkflowContentVisibility),
                    Stack(
                        0,
                        Row(
                            Step("01 Connect", "Connect", "ConnectStep", nameof(MainPageViewModel.NavigateToConnectCommand), nameof(MainPageViewModel.ConnectStepActiveVisibility)),
                            Step("02 Prerequisites", "Prerequisites", "PrerequisitesStep", nameof(MainPageViewModel.NavigateToPrerequisitesCommand), nameof(MainPageViewModel.PrerequisitesStepActiveVisibility)),
                            Step("03 Back up current", "Backup", "BackupStep", nameof(MainPageViewModel.NavigateToBackupCurrentCommand), nameof(MainPageViewModel.BackupCurrentStepActiveVisibility)),
                            Step("04 Assessment", "Assessment", "AssessmentStep", nameof(MainPageViewModel.NavigateToAssessmentCommand), null),
                            Step("05 Select and deploy", "SelectAndDeploy", "SelectAndDeployStep", nameof(MainPageViewModel.NavigateToSelectAndDeployCommand), null)),
                        BuildConnectPanel(),
                        BuildPrerequisitesPanel(),
                        BuildBackupPanel(),
                        BuildAssessmentPanel(),
                        BuildSelectAndDeployPanel())))
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes first so that a later Loaded, for example after the page is re-added, does
        // not start discovery again.
        Loaded -= OnLoaded;
        await _viewModel.DiscoverLocalEnvironmentAsync();
    }

    private static UIElement BuildConnectPanel()
    {
        return Show(
            nameof(MainPageViewModel.ConnectPanelVisibility),
            Stack(
                8,
                Input("Domain DNS name", nameof(MainPageViewModel.DomainName)),
                Input("Domain controller (optional)", nameof(MainPageViewModel.DomainController)),
                Command("Test connection", nameof(MainPageViewModel.TestConnectionCommand)),
                Text(nameof(MainPageViewModel.ConnectionStatus)),
                Text(nameof(MainPageViewModel.ConnectionDetails)),
                Text(nameof(MainPageViewModel.ConnectionFindings)),
                Show(nameof(MainPageViewModel.ConnectionReadyVisibility), new TextBlock { Text = "Connection verified. Continue with step 02." })));
    }

    private static UIElement BuildPrerequisitesPanel()
    {
        return Show(
            nameof(MainPageViewModel.PrerequisitesPanelVisibility),
            Stack(
                8,
                Command("Check prerequisites", nameof(MainPageViewModel.CheckPrerequisitesCommand)),
                Text(nameof(MainPageViewModel.Status)),
                Text(nameof(MainPageViewModel.Details)),
                List(nameof(MainPageViewModel.ModuleSummaryItems)),
                List(nameof(MainPageViewModel.IssuesSummaryItems)),
                Show(nameof(MainPageViewModel.PrerequisitesReadyVisibility), new TextBlock { Text = "Prerequisites verified. Continue with step 03." })));
    }

    private static UIElement BuildBackupPanel()
    {
        return Show(
            nameof(MainPageViewModel.BackupCurrentPanelVisibility),
            Stack(
                8,
                Input("Output folder", nameof(MainPageViewModel.OutputDirectory)),
                Command("Export source package", nameof(MainPageViewModel.ExportSourcePackageCommand)),
                Text(nameof(MainPageViewModel.BackupStatus)),
                Text(nameof(MainPageViewModel.BackupDetails)),
                Text(nameof(MainPageViewModel.PackagePath)),
                List(nameof(MainPageViewModel.BackupCountItems)),
                Show(nameof(MainPageViewModel.BackupReadyVisibility), new TextBlock { Text = "Source package exported. Continue with step 04." })));
    }

    private static UIElement BuildAssessmentPanel()
    {
        var findings = List(nameof(MainPageViewModel.AssessmentFindings));
        // The findings list uses the parsed template and is shown only while
        // AssessmentCompleteVisibility allows it.
        findings.ItemTemplate = (DataTemplate)XamlReader.Load(FindingTemplate);

        return Show(
            nameof(MainPageViewModel.AssessmentPanelVisibility),
            Stack(
                8,
                Input("Source package folder", nameof(MainPageViewModel.AssessmentTargetPackagePath)),
                Row(
                    Command("Run assessment", nameof(MainPageViewModel.RunDeploymentAssessmentCommand)),
                    Command("Export PDF", nameof(MainPageViewModel.ExportAssessmentPdfCommand))),
                Text(nameof(MainPageViewModel.AssessmentStatus)),
                List(nameof(MainPageViewModel.AssessmentCountItems)),
                Text(nameof(MainPageViewModel.AssessmentDetails)),
                Text(nameof(MainPageViewModel.AssessmentFindingsPath)),
                Text(nameof(MainPageViewModel.AssessmentReportPath)),
                Text(nameof(MainPageViewModel.AssessmentSummaryPath)),
                Show(nameof(MainPageViewModel.AssessmentCompleteVisibility), findings)));
    }

    /// <summary>
    /// An instance method, unlike the other panel builders, because it places the page's own
    /// _selectionTree.
    /// </summary>
    private UIElement BuildSelectAndDeployPanel()
    {
        return Show(
            nameof(MainPageViewModel.SelectAndDeployPanelVisibility),
            Stack(
                8,
                _selectionTree,
                Row(
                    Command("Run selected deployment", nameof(MainPageViewModel.RunSelectedDeploymentCommand)),
                    Command("Emergency soft undo", nameof(MainPageViewModel.RunEmergencySoftUndoCommand))),
                Text(nameof(MainPageViewModel.DeploymentStatus)),
                Text(nameof(MainPageViewModel.DeploymentDetails))));
    }

    /// <summary>
    /// One expander per category, its header and leaves three-state check boxes bound to the nodes.
    /// </summary>
    private void RebuildSelectionTree()
    {
        // Old expanders are removed first so that repeated changes never duplicate categories.
        _selectionTree.Children.Clear();
        foreach (DeploymentSelectionNode category in _viewModel.DeploymentSelectionCategories)
        {
            var leaves = new StackPanel { Margin = new Thickness(24, 0, 0, 0) };
            foreach (DeploymentSelectionNode leaf in category.Children)
            {
                leaves.Children.Add(NodeCheckBox(leaf));
            }

            // The expander's DataContext is the category, so IsExpanded binds two-way to that
            // node. The header check box shows the category's IsChecked, which is null when only
            // some of its leaves are ticked, as the tests show.
            var expander = new Expander { DataContext = category, Header = NodeCheckBox(category), Content = leaves };
            _selectionTree.Children.Add(Bind(expander, Expander.IsExpandedProperty, nameof(DeploymentSelectionNode.IsExpanded), BindingMode.TwoWay));
        }
    }

    private static CheckBox NodeCheckBox(DeploymentSelectionNode node)
    {
        // The DataContext is the node itself, so the paths below resolve on
        // DeploymentSelectionNode rather than on the view model. Three states let a null IsChecked
        // show as indeterminate.
        var checkBox = new CheckBox { DataContext = node, IsThreeState = true };
        // TwoWay so a click writes back to the node, and that can tick and lock other nodes it
        // depends on.
        Bind(checkBox, ToggleButton.IsCheckedProperty, nameof(DeploymentSelectionNode.IsChecked), BindingMode.TwoWay);
        // A locked node, whose IsSelectable is false, shows as a disabled box.
        Bind(checkBox, Control.IsEnabledProperty, nameof(DeploymentSelectionNode.IsSelectable));
        Bind(checkBox, UIElement.OpacityProperty, nameof(DeploymentSelectionNode.ItemOpacity));
        return Bind(checkBox, ContentControl.ContentProperty, nameof(DeploymentSelectionNode.DisplayName));
    }

    /// <summary>
    /// Builds one step button: the title over a state text bound to stateName + "StepState", an
    /// optional marker, and brushes bound by prefix. For example, "ConnectStep" binds
    /// ConnectStepBackground, ConnectStepForeground and ConnectStepBorderBrush.
    /// </summary>
    private static Button Step(string title, string stateName, string brushName, string commandPath, string? activePath)
    {
        var content = Stack(2, new TextBlock { Text = title }, Text(stateName + "StepState"));
        if (activePath is not null)
        {
            content.Children.Add(Show(activePath, new TextBlock { Text = "▲" }));
        }

        // Created with an empty label only to get the Command binding; the content is replaced on
        // the next line.
        var button = Command(string.Empty, commandPath);
        button.Content = content;
        Bind(button, Control.BackgroundProperty, brushName + "Background");
        Bind(button, Control.ForegroundProperty, brushName + "Foreground");
        return Bind(button, Control.BorderBrushProperty, brushName + "BorderBrush");
    }

    /// <summary>
    /// The single place where bindings are made. The path is relative to the element's DataContext
    /// and the mode defaults to OneWay. The PropertyChanged trigger pushes two-way edits back on
    /// every change rather than when focus leaves. It returns the element so calls can nest inside
    /// layout expressions.
    /// </summary>
    private static T Bind<T>(T element, DependencyProperty property, string path, BindingMode mode = BindingMode.OneWay)
        where T : FrameworkElement
    {
        element.SetBinding(property, new Binding
        {
            Path = new PropertyPath(path),
            Mode = mode,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        return element;
    }

    private static T Show<T>(string visibilityPath, T element) where T : FrameworkElement
    {
        return Bind(element, UIElement.VisibilityProperty, visibilityPath);
    }

    private static TextBlock Text(string path)
    {
        // Read-only text that wraps and can be selected.
        return Bind(new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true }, TextBlock.TextProperty, path);
    }

    private static TextBox Input(string header, string path)
    {
        // TwoWay with the PropertyChanged trigger, so the view model sees every keystroke.
        return Bind(new TextBox { Header = header }, TextBox.TextProperty, path, BindingMode.TwoWay);
    }

    private static Button Command(string label, string commandPath)
    {
        // Binding Command also ties the button's enabled state to the command's CanExecute.
        return Bind(new Button { Content = label }, ButtonBase.CommandProperty, commandPath);
    }

    private static ItemsControl List(string path)
    {
        // Items show their default text unless an ItemTemplate is set, as the assessment findings
        // list does.
        return Bind(new ItemsControl(), ItemsControl.ItemsSourceProperty, path);
    }

    private static StackPanel Stack(double spacing, params UIElement[] children)
    {
        // Padding equals spacing, so Stack(0, ...) adds no inner margin and Stack(8, ...) adds 8
        // on every side.
        var panel = new StackPanel { Spacing = spacing, Padding = new Thickness(spacing) };
        foreach (UIElement child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        // Rows reuse Stack with spacing 8, so they also get 8 of padding before being turned
        // horizontal.
        StackPanel panel = Stack(8, children);
        panel.Orientation = Orientation.Horizontal;
        return panel;
    }
}
