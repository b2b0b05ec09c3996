/*
 * Runs a five-step wizard for one Active Directory domain: connect, check prerequisites, export
 * the current GPOs to a package folder, run a read-only assessment against that package, then
 * select and deploy missing items. A separate recovery mode jumps straight to step 5 to run an
 * emergency soft undo. Each step's outcome is kept in status strings and flags. Their setters
 * raise change notifications for every derived gate, label, brush and visibility, and refresh the
 * relay commands' CanExecute, so the next step unlocks only once the one before it reports ready.
 * Long operations go through the runner services while IsBusy is set. Changing the domain name or
 * controller clears every later result through InvalidateConnection. The assessment report JSON is
 * parsed into findings, and the FAIL findings are grouped into a two-level selection tree whose
 * checkboxes a dependency pass keeps consistent.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using AEGIS.Models;
using AEGIS.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;
using System.Text.Json;
using Windows.UI;

namespace AEGIS.ViewModels;

public partial class MainPageViewModel : ObservableObject
{
    /// <summary>
    /// Set only while ApplyDeploymentDependencies runs. The IsChecked changes that pass makes on
    /// nodes therefore do not re-enter it through DeploymentSelectionNode_PropertyChanged.
    /// </summary>
    private bool _isUpdatingDeploymentDependencies;
        /// <summary>
        /// Each runner is created once with the view model and reused for every run. The async
        /// commands below call them only after setting IsBusy.
        /// </summary>
        private readonly PowerShellRunner _powerShellRunner = new();
        private readonly DeploymentAssessmentRunner _assessmentRunner = new();
        private readonly AssessmentReportExporter _assessmentReportExporter = new();
        private readonly DeploymentSelectionRunner _deploymentSelectionRunner = new();
        private readonly EmergencyRecoveryRunner _emergencyRecoveryRunner = new();

        /// <summary>
        /// Holds 1 to 5, matching IsConnectStep through IsSelectAndDeployStep. Every assignment in
        /// this class uses one of those five values.
        /// </summary>
        private int _currentStep = 1;
        private string _domainName = string.Empty;
        private string _domainController = string.Empty;
        /// <summary>
        /// These status texts are compared as literals elsewhere ("READY", "COMPLETE", "NOT RUN",
        /// "RUNNING"), so changing an initial value can change which steps start unlocked.
        /// </summary>
        private string _connectionStatus = "NOT CONNECTED";
        private string _connectionDetails = "Enter the DNS name of the Active Directory domain to connect.";
        private string _connectionFindings = string.Empty;
        /// <summary>
        /// Prerequisite check result. IsPrerequisitesReady tests for the exact text "READY" in any
        /// case, so the initial "NOT CHECKED" keeps step 3 locked.
        /// </summary>
        private string _status = "NOT CHECKED";
        private string _details = "Verify the local PowerShell environment and required modules.";
        private string _moduleSummary = string.Empty;
        private string _issuesSummary = string.Empty;
    /// <summary>
    /// These item lists are line-by-line copies of ModuleSummary, IssuesSummary and BackupCounts,
    /// rebuilt by ReplaceSummaryItems whenever those strings change. Direct edits to the lists are
    /// lost at the next change.
    /// </summary>
    public ObservableCollection<string> ModuleSummaryItems { get; } = new();
    public ObservableCollection<string> IssuesSummaryItems { get; } = new();
    public ObservableCollection<string> BackupCountItems { get; } = new();
    private string _localEnvironmentSummary = "Detecting this computer's environment...";
    /// <summary>
    /// The default export folder is the user's Documents folder. CanExportSourcePackage only needs
    /// it to be non-blank, not to exist.
    /// </summary>
    private string _outputDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        private string _backupStatus = "NOT STARTED";
        private string _backupDetails = "Verify the domain connection and prerequisites before exporting current GPOs.";
        private string _packagePath = string.Empty;
        private string _backupCounts = string.Empty;
        /// <summary>
        /// Starts at Documents. Unless that folder holds GPO-Inventory.csv and GPO-Links.csv, the
        /// assessment stays disabled until an export succeeds or the user points this at a package.
        /// </summary>
        private string _assessmentTargetPackagePath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        /// <summary>
        /// HasAssessmentRun treats only "NOT RUN" and "RUNNING" as not run. Any other text, "ERROR"
        /// included, opens step 5.
        /// </summary>
        private string _assessmentStatus = "NOT RUN";
        private string _assessmentDetails = "Run the read-only assessment using the built-in framework reference data in Scripts\\Reference.";
        private string _assessmentFindingsPath = string.Empty;
        private string _assessmentReportPath = string.Empty;
        private string _assessmentSummaryPath = string.Empty;
        /// <summary>
        /// Only the step 5 brushes read DeploymentStatus, and only as "COMPLETE" against anything
        /// else. The step 5 label never shows a passed state.
        /// </summary>
        private string _deploymentStatus = "NOT RUN";
        private string _deploymentDetails = "Run WF 04 first, then select missing components to deploy.";
    public ObservableCollection<string> AssessmentCountItems { get; } = new();
    /// <summary>
    /// AssessmentFindings is filled from the report JSON and DeploymentSelectionCategories is
    /// derived from it. Both are cleared together when an assessment starts or the connection is
    /// invalidated.
    /// </summary>
    public ObservableCollection<AssessmentFinding> AssessmentFindings { get; } = new();
    public ObservableCollection<DeploymentSelectionNode> DeploymentSelectionCategories { get; } = new();
    /// <summary>
    /// Loads any installed license before the view binds, then raises notifications for license
    /// properties that read LicenseManager directly and have no backing field here.
    /// </summary>
    public MainPageViewModel()
    {
        LicenseManager.TryLoadInstalledLicense();

        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(LicenseStatusText));
        OnPropertyChanged(nameof(UnlicensedButtonVisibility));
        OnPropertyChanged(nameof(FreeEvaluationNoticeVisibility));
    }
    /// <summary>
    /// Pass-throughs to the static LicenseManager. Bindings see a new license state only when this
    /// class raises OnPropertyChanged for these names, as the constructor and ImportLicenseAsync
    /// do.
    /// </summary>
    public bool IsLicensed => LicenseManager.IsLicensed;
    public string LicenseStatusText => LicenseManager.LicenseStatusText;
    public Visibility UnlicensedButtonVisibility => LicenseManager.IsLicensed ? Visibility.Collapsed : Visibility.Visible;
    public Visibility FreeEvaluationNoticeVisibility => LicenseManager.IsLicensed ? Visibility.Collapsed : Visibility.Visible;
    public Visibility LicensedNoticeVisibility => LicenseManager.IsLicensed ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Becomes true once the user picks deploy or recover. Nothing in this class sets it back to
    /// false, so the mode chooser is shown only until the first choice.
    /// </summary>
    private bool _hasWorkflowModeSelection;
    public bool HasWorkflowModeSelection
    {
        get => _hasWorkflowModeSelection;
        private set
        {
            // SetProperty returns true only for a real change, so the dependent notifications and
            // command requeries fire once per change rather than on every assignment.
            if (SetProperty(ref _hasWorkflowModeSelection, value))
            {
                OnPropertyChanged(nameof(WorkflowModeSelectionVisibility));
                OnPropertyChanged(nameof(WorkflowContentVisibility));
                OnPropertyChanged(nameof(CanRunEmergencySoftUndo));
                RunEmergencySoftUndoCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private bool _isRecoveryMode;
    /// <summary>
    /// Recovery mode changes where InvalidateConnection sends the user (step 5 instead of 1) and
    /// which deployment text it shows. The notifications here let the deploy and soft-undo buttons
    /// re-evaluate.
    /// </summary>
    public bool IsRecoveryMode
    {
        get => _isRecoveryMode;
        private set
        {
            if (SetProperty(ref _isRecoveryMode, value))
            {
                OnPropertyChanged(nameof(CanRunSelectedDeployment));
                OnPropertyChanged(nameof(CanRunEmergencySoftUndo));
                RunSelectedDeploymentCommand.NotifyCanExecuteChanged();
                RunEmergencySoftUndoCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// For any value of HasWorkflowModeSelection exactly one of these two is Visible, so the mode
    /// chooser and the workflow never show together.
    /// </summary>
    public Visibility WorkflowModeSelectionVisibility => HasWorkflowModeSelection ? Visibility.Collapsed : Visibility.Visible;
    public Visibility WorkflowContentVisibility => HasWorkflowModeSelection ? Visibility.Visible : Visibility.Collapsed;

    private bool _isBusy;
    /// <summary>
    /// Global lock for long-running work. Each async command sets it before awaiting a runner and
    /// clears it in finally, and this setter re-queries every gate and command that includes
    /// !IsBusy.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsNotBusy));
                OnPropertyChanged(nameof(CanOpenPrerequisites));
                OnPropertyChanged(nameof(IsPrerequisitesReady));
                OnPropertyChanged(nameof(CanOpenBackupCurrent));
                OnPropertyChanged(nameof(CanExportSourcePackage));
                OnPropertyChanged(nameof(CanExportAssessmentPdf));
                OnPropertyChanged(nameof(CanRunSelectedDeployment));
                OnPropertyChanged(nameof(CanRunEmergencySoftUndo));

                TestConnectionCommand.NotifyCanExecuteChanged();
                CheckPrerequisitesCommand.NotifyCanExecuteChanged();
                NavigateToPrerequisitesCommand.NotifyCanExecuteChanged();
                NavigateToBackupCurrentCommand.NotifyCanExecuteChanged();
                ExportSourcePackageCommand.NotifyCanExecuteChanged();
                RunDeploymentAssessmentCommand?.NotifyCanExecuteChanged();
                ExportAssessmentPdfCommand?.NotifyCanExecuteChanged();
                RunSelectedDeploymentCommand?.NotifyCanExecuteChanged();
                RunEmergencySoftUndoCommand?.NotifyCanExecuteChanged();
                NotifyWorkflowNavigationState();
            }
        }
    }

    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// All step flags, panel and marker visibilities and step-strip values are computed from
    /// _currentStep, so each is re-raised when the step changes.
    /// </summary>
    public int CurrentStep
    {
        get => _currentStep;
        private set
        {
            if (SetProperty(ref _currentStep, value))
            {
                OnPropertyChanged(nameof(IsConnectStep));
                OnPropertyChanged(nameof(IsPrerequisitesStep));
                OnPropertyChanged(nameof(IsBackupCurrentStep));
                OnPropertyChanged(nameof(IsAssessmentStep));
                OnPropertyChanged(nameof(IsSelectAndDeployStep));
                NotifyWorkflowNavigationState();
                OnPropertyChanged(nameof(ConnectStepActiveVisibility));
                OnPropertyChanged(nameof(PrerequisitesStepActiveVisibility));
                OnPropertyChanged(nameof(BackupCurrentStepActiveVisibility));
                OnPropertyChanged(nameof(ConnectPanelVisibility));
                OnPropertyChanged(nameof(PrerequisitesPanelVisibility));
                OnPropertyChanged(nameof(BackupCurrentPanelVisibility));
                OnPropertyChanged(nameof(AssessmentPanelVisibility));
                OnPropertyChanged(nameof(SelectAndDeployPanelVisibility));
            }
        }
    }

    /// <summary>
    /// Step numbers: 1 connect, 2 prerequisites, 3 backup, 4 assessment, 5 select and deploy.
    /// </summary>
    public bool IsConnectStep => CurrentStep == 1;
    public bool IsPrerequisitesStep => CurrentStep == 2;
    public bool IsBackupCurrentStep => CurrentStep == 3;
    public bool IsAssessmentStep => CurrentStep == 4;
    public bool IsSelectAndDeployStep => CurrentStep == 5;

    /// <summary>
    /// Only steps 1 to 3 expose an active-marker visibility. Steps 4 and 5 have panel visibility
    /// only.
    /// </summary>
    public Visibility ConnectStepActiveVisibility => IsConnectStep ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PrerequisitesStepActiveVisibility => IsPrerequisitesStep ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BackupCurrentStepActiveVisibility => IsBackupCurrentStep ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ConnectPanelVisibility => IsConnectStep ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PrerequisitesPanelVisibility => IsPrerequisitesStep ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BackupCurrentPanelVisibility => IsBackupCurrentStep ? Visibility.Visible : Visibility.Collapsed;

    public Visibility AssessmentPanelVisibility => IsAssessmentStep ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SelectAndDeployPanelVisibility => IsSelectAndDeployStep ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Each label is picked in fixed priority: CURRENT, then the passed or complete test, then
    /// AVAILABLE if the step can open, else LOCKED. Example: back on step 1 with a verified
    /// connection and Status "ready", PrerequisitesStepState reads "✓ PASSED". The connect step has
    /// no gate, so it is never LOCKED.
    /// </summary>
    public string ConnectStepState => IsConnectStep ? "CURRENT" : IsConnectionReady ? "✓ PASSED" : "AVAILABLE";
    public string PrerequisitesStepState => IsPrerequisitesStep ? "CURRENT" : IsPrerequisitesReady ? "✓ PASSED" : CanOpenPrerequisites ? "AVAILABLE" : "LOCKED";
    public string BackupStepState => IsBackupCurrentStep ? "CURRENT" : string.Equals(BackupStatus, "COMPLETE", StringComparison.OrdinalIgnoreCase) ? "✓ PASSED" : CanOpenBackupCurrent ? "AVAILABLE" : "LOCKED";
    public string AssessmentStepState => IsAssessmentStep ? "CURRENT" : HasAssessmentRun ? "✓ COMPLETE" : CanOpenAssessment ? "AVAILABLE" : "LOCKED";
    /// <summary>
    /// This step has no passed label. It stays AVAILABLE after a deployment reports COMPLETE, and
    /// only its brushes change.
    /// </summary>
    public string SelectAndDeployStepState => IsSelectAndDeployStep ? "CURRENT" : CanOpenSelectAndDeploy ? "AVAILABLE" : "LOCKED";

    /// <summary>
    /// Each brush feeds the same three facts (current, passed, can open) into the helpers below.
    /// The connect step passes true for "can open" because it has no gate.
    /// </summary>
    public Brush ConnectStepBackground => GetStepBackground(IsConnectStep, IsConnectionReady, true);
    public Brush PrerequisitesStepBackground => GetStepBackground(IsPrerequisitesStep, IsPrerequisitesReady, CanOpenPrerequisites);
    public Brush BackupStepBackground => GetStepBackground(IsBackupCurrentStep, string.Equals(BackupStatus, "COMPLETE", StringComparison.OrdinalIgnoreCase), CanOpenBackupCurrent);
    public Brush AssessmentStepBackground => GetStepBackground(IsAssessmentStep, HasAssessmentRun, CanOpenAssessment);
    public Brush SelectAndDeployStepBackground => GetStepBackground(IsSelectAndDeployStep, string.Equals(DeploymentStatus, "COMPLETE", StringComparison.OrdinalIgnoreCase), CanOpenSelectAndDeploy);
    public Brush ConnectStepForeground => GetStepForeground(IsConnectStep, IsConnectionReady, true);
    public Brush PrerequisitesStepForeground => GetStepForeground(IsPrerequisitesStep, IsPrerequisitesReady, CanOpenPrerequisites);
    public Brush BackupStepForeground => GetStepForeground(IsBackupCurrentStep, string.Equals(BackupStatus, "COMPLETE", StringComparison.OrdinalIgnoreCase), CanOpenBackupCurrent);
    public Brush AssessmentStepForeground => GetStepForeground(IsAssessmentStep, HasAssessmentRun, CanOpenAssessment);
    public Brush SelectAndDeployStepForeground => GetStepForeground(IsSelectAndDeployStep, string.Equals(DeploymentStatus, "COMPLETE", StringComparison.OrdinalIgnoreCase), CanOpenSelectAndDeploy);
    public Brush ConnectStepBorderBrush => GetStepBorderBrush(IsConnectStep, IsConnectionReady, true);
    public Brush PrerequisitesStepBorderBrush => GetStepBorderBrush(IsPrerequisitesStep, IsPrerequisitesReady, CanOpenPrerequisites);
    public Brush BackupStepBorderBrush => GetStepBorderBrush(IsBackupCurrentStep, string.Equals(BackupStatus, "COMPLETE", StringComparison.OrdinalIgnoreCase), CanOpenBackupCurrent);
    public Brush AssessmentStepBorderBrush => GetStepBorderBrush(IsAssessmentStep, HasAssessmentRun, CanOpenAssessment);
    public Brush SelectAndDeployStepBorderBrush => GetStepBorderBrush(IsSelectAndDeployStep, string.Equals(DeploymentStatus, "COMPLETE", StringComparison.OrdinalIgnoreCase), CanOpenSelectAndDeploy);

    /// <summary>
    /// Current outranks passed, which outranks available, so a step that is both current and passed
    /// draws as current. A locked step gets a fill with alpha 12 of 255, nearly transparent. Each
    /// read allocates a new brush.
    /// </summary>
    private static Brush GetStepBackground(bool current, bool passed, bool available)
    {
        if (current)
        {
            return new SolidColorBrush(Color.FromArgb(255, 57, 255, 20));
        }

        if (passed)
        {
            return new SolidColorBrush(Color.FromArgb(255, 102, 102, 102));
        }

        return available
            ? new SolidColorBrush(Color.FromArgb(255, 232, 232, 232))
            : new SolidColorBrush(Color.FromArgb(12, 128, 128, 128));
    }

    /// <summary>
    /// Any one of the three flags gives the dark foreground. Only a step that is neither current,
    /// passed nor available gets the light one.
    /// </summary>
    private static Brush GetStepForeground(bool current, bool passed, bool available)
    {
        if (current || passed || available)
        {
            return new SolidColorBrush(Color.FromArgb(255, 13, 13, 13));
        }

        return available
            ? new SolidColorBrush(Color.FromArgb(255, 13, 13, 13))
            : new SolidColorBrush(Color.FromArgb(255, 232, 232, 232));
    }

    /// <summary>
    /// One border for any active state, and a different one only for a fully locked step.
    /// </summary>
    private static Brush GetStepBorderBrush(bool current, bool passed, bool available)
    {
        if (current || passed || available)
        {
            return new SolidColorBrush(Color.FromArgb(255, 37, 37, 37));
        }

        return new SolidColorBrush(Color.FromArgb(255, 51, 71, 84));
    }

    /// <summary>
    /// Central refresh for everything the step strip derives from several sources. It is called
    /// from every setter that feeds a step gate (CurrentStep, IsBusy, IsConnectionReady, Status,
    /// BackupStatus, AssessmentStatus, DeploymentStatus) and from InvalidateConnection. Without it,
    /// labels, brushes and the navigation commands' CanExecute would keep stale values after a
    /// result changed.
    /// </summary>
    private void NotifyWorkflowNavigationState()
    {
        OnPropertyChanged(nameof(ConnectStepState));
        OnPropertyChanged(nameof(PrerequisitesStepState));
        OnPropertyChanged(nameof(BackupStepState));
        OnPropertyChanged(nameof(AssessmentStepState));
        OnPropertyChanged(nameof(SelectAndDeployStepState));

        OnPropertyChanged(nameof(ConnectStepBackground));
        OnPropertyChanged(nameof(PrerequisitesStepBackground));
        OnPropertyChanged(nameof(BackupStepBackground));
        OnPropertyChanged(nameof(AssessmentStepBackground));
        OnPropertyChanged(nameof(SelectAndDeployStepBackground));

        OnPropertyChanged(nameof(ConnectStepForeground));
        OnPropertyChanged(nameof(PrerequisitesStepForeground));
        OnPropertyChanged(nameof(BackupStepForeground));
        OnPropertyChanged(nameof(AssessmentStepForeground));
        OnPropertyChanged(nameof(SelectAndDeployStepForeground));

        OnPropertyChanged(nameof(ConnectStepBorderBrush));
        OnPropertyChanged(nameof(PrerequisitesStepBorderBrush));
        OnPropertyChanged(nameof(BackupStepBorderBrush));
        OnPropertyChanged(nameof(AssessmentStepBorderBrush));
        OnPropertyChanged(nameof(SelectAndDeployStepBorderBrush));

        OnPropertyChanged(nameof(CanOpenAssessment));
        OnPropertyChanged(nameof(CanOpenSelectAndDeploy));
        OnPropertyChanged(nameof(PrerequisitesReadyVisibility));
        OnPropertyChanged(nameof(BackupReadyVisibility));
        OnPropertyChanged(nameof(AssessmentCompleteVisibility));

        NavigateToAssessmentCommand?.NotifyCanExecuteChanged();
        NavigateToSelectAndDeployCommand?.NotifyCanExecuteChanged();
        RunDeploymentAssessmentCommand?.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Any change, even to whitespace, invalidates the connection and wipes every later result,
    /// because those results belong to the old value. The auto-fill in
    /// DiscoverLocalEnvironmentAsync also goes through here, so it resets the wizard too.
    /// </summary>
    public string DomainName
    {
        get => _domainName;
        set 
        { 
            if (SetProperty(ref _domainName, value)) 
            { 
                InvalidateConnection(); 
                OnPropertyChanged(nameof(CanRunEmergencySoftUndo));
                TestConnectionCommand.NotifyCanExecuteChanged(); 
                RunEmergencySoftUndoCommand.NotifyCanExecuteChanged();
            } 
        }
    }

    /// <summary>
    /// Optional: TestConnection's CanExecute does not read it, and it is passed trimmed to the
    /// connection test. Changing it invalidates the connection just as DomainName does.
    /// </summary>
    public string DomainController
    {
        get => _domainController;
        set
        {
            if (SetProperty(ref _domainController, value))
            {
                InvalidateConnection();
                TestConnectionCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string ConnectionStatus
    {
        get => _connectionStatus;
        private set => SetProperty(ref _connectionStatus, value);
    }

    public string ConnectionDetails
    {
        get => _connectionDetails;
        private set => SetProperty(ref _connectionDetails, value);
    }

    public string ConnectionFindings
    {
        get => _connectionFindings;
        private set => SetProperty(ref _connectionFindings, value);
    }

    private bool _isConnectionReady;
    /// <summary>
    /// Gate for steps 2 and 3 and for the export. Flipping it re-queries those commands and the
    /// whole step strip.
    /// </summary>
    public bool IsConnectionReady
    {
        get => _isConnectionReady;
        private set
        {
            if (SetProperty(ref _isConnectionReady, value))
            {
                OnPropertyChanged(nameof(CanOpenPrerequisites));
                OnPropertyChanged(nameof(ConnectionReadyVisibility));
                OnPropertyChanged(nameof(IsPrerequisitesReady));
                OnPropertyChanged(nameof(CanOpenBackupCurrent));
                OnPropertyChanged(nameof(CanExportSourcePackage));
                NavigateToPrerequisitesCommand.NotifyCanExecuteChanged();
                CheckPrerequisitesCommand.NotifyCanExecuteChanged();
                NavigateToBackupCurrentCommand.NotifyCanExecuteChanged();
                ExportSourcePackageCommand.NotifyCanExecuteChanged();
                NotifyWorkflowNavigationState();

                // Losing the connection while on step 2 or 3 sends the user back to step 1, since
                // those panels would otherwise stay open behind a gate that is now false. Steps 4
                // and 5 are left where they are.
                if (!value && (IsPrerequisitesStep || IsBackupCurrentStep))
                {
                    CurrentStep = 1;
                }
            }
        }
    }

    public Visibility ConnectionReadyVisibility => IsConnectionReady ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PrerequisitesReadyVisibility => IsPrerequisitesReady ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// IsBackupExportComplete checks Directory.Exists on every evaluation, so this visibility can
    /// change only when some notification makes the binding read it again.
    /// </summary>
    public Visibility BackupReadyVisibility => IsBackupExportComplete ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AssessmentCompleteVisibility => HasAssessmentRun ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The gates form a chain: connection ready, then prerequisites "READY", then the backup step,
    /// and the export also needs a non-blank output folder. Example: IsConnectionReady true with
    /// Status "Ready" makes IsPrerequisitesReady, CanOpenBackupCurrent and, with the default
    /// folder, CanExportSourcePackage all true.
    /// </summary>
    public bool CanOpenPrerequisites => IsConnectionReady;

    public bool IsPrerequisitesReady => IsConnectionReady && string.Equals(Status, "READY", StringComparison.OrdinalIgnoreCase);

    public bool CanOpenBackupCurrent => IsPrerequisitesReady;
    public bool CanExportSourcePackage => CanOpenBackupCurrent && !string.IsNullOrWhiteSpace(OutputDirectory);

    public string LocalEnvironmentSummary
    {
        get => _localEnvironmentSummary;
        private set => SetProperty(ref _localEnvironmentSummary, value);
    }

    /// <summary>
    /// Also called by both mode commands. Every outcome, exceptions included, ends as summary text
    /// and nothing propagates to the caller.
    /// </summary>
    public async Task DiscoverLocalEnvironmentAsync()
    {
        try
        {
            var result = await _powerShellRunner.DiscoverLocalEnvironmentAsync();

            if (result is null)
            {
                LocalEnvironmentSummary = "Local environment detection returned no result.";
                return;
            }

            // An ERROR status shows the heading followed by any non-blank issue lines, through
            // BuildIssueText.
            if (string.Equals(result.Status, "ERROR", StringComparison.OrdinalIgnoreCase))
            {
                LocalEnvironmentSummary = BuildIssueText(
                    "Local environment detection encountered an error.",
                    result.Issues);
                return;
            }

            if (result.IsDomainJoined)
            {
                // MachineDomain may be null. Empty text keeps the summary readable and fails the
                // auto-fill test below.
                var domain = result.MachineDomain ?? string.Empty;

                LocalEnvironmentSummary =
                    $"Computer: {result.ComputerName}{Environment.NewLine}" +
                    $"Domain joined: Yes{Environment.NewLine}" +
                    $"Domain: {domain}{Environment.NewLine}" +
                    $"Current user: {result.CurrentUser}";

                // Auto-fills only when the user has typed nothing, so a manually entered domain is
                // never overwritten. Setting DomainName here fires InvalidateConnection like a
                // user edit.
                if (string.IsNullOrWhiteSpace(DomainName) && !string.IsNullOrWhiteSpace(domain))
                {
                    DomainName = domain;
                }
            }
            else
            {
                LocalEnvironmentSummary =
                    $"Computer: {result.ComputerName}{Environment.NewLine}" +
                    $"Domain joined: No{Environment.NewLine}" +
                    $"Workgroup: {result.Workgroup}{Environment.NewLine}" +
                    $"Current user: {result.CurrentUser}";
            }
        }
        catch (Exception ex)
        {
            LocalEnvironmentSummary = "Local environment detection failed: " + ex.Message;
        }
    }



    [RelayCommand]
    private async Task ChooseDeployModeAsync()
    {
        HasWorkflowModeSelection = true;
        IsRecoveryMode = false;
        CurrentStep = 1;
        DeploymentStatus = "CHECKING";
        DeploymentDetails = "Detecting the local domain before opening the deployment workflow...";

        if (string.IsNullOrWhiteSpace(DomainName))
        {
            await DiscoverLocalEnvironmentAsync();
        }

        // Checked again because discovery may fail or find a machine that is not domain-joined,
        // either of which leaves DomainName blank.
        if (string.IsNullOrWhiteSpace(DomainName))
        {
            DeploymentStatus = "NOT RUN";
            DeploymentDetails = "Deployment workflow selected. The local domain could not be auto-detected; enter the target domain DNS name to continue.";
        }
        else
        {
            DeploymentStatus = "NOT RUN";
            DeploymentDetails = "Deployment workflow selected. Domain detected; proceed with WF01-WF05 prerequisites and deployment steps.";
        }
    }

    [RelayCommand]
    private async Task ChooseRecoverModeAsync()
    {
        HasWorkflowModeSelection = true;
        IsRecoveryMode = true;
        CurrentStep = 5;
        DeploymentStatus = "READY";
        DeploymentDetails = "Recovery mode selected. Run emergency soft undo to unlink AEGIS-managed GPO links while leaving AD and GPO objects intact.";

        // IsRecoveryMode is already true here. If discovery fills DomainName, the resulting
        // InvalidateConnection keeps CurrentStep at 5 and sets status "NOT RUN" with recovery
        // text, which the branches below then overwrite with "READY".
        if (string.IsNullOrWhiteSpace(DomainName))
        {
            DeploymentStatus = "CHECKING";
            DeploymentDetails = "Recovery mode selected. Detecting local domain DNS name...";
            await DiscoverLocalEnvironmentAsync();
            if (string.IsNullOrWhiteSpace(DomainName))
            {
                DeploymentStatus = "READY";
                DeploymentDetails = "Recovery mode selected. Domain DNS name could not be auto-detected; enter the target domain DNS name to enable emergency soft undo.";
            }
            else
            {
                DeploymentStatus = "READY";
                DeploymentDetails = "Recovery mode selected. Target domain detected; run emergency soft undo to unlink AEGIS-managed GPO links while leaving AD and GPO objects intact.";
            }
        }

        // Re-queries the soft-undo command now that the domain may have been filled in.
        RunEmergencySoftUndoCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void NavigateToConnect()
    {
        CurrentStep = 1;
    }

    [RelayCommand(CanExecute = nameof(CanOpenPrerequisites))]
    private void NavigateToPrerequisites()
    {
        if (CanOpenPrerequisites)
        {
            CurrentStep = 2;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenBackupCurrent))]
    private void NavigateToBackupCurrent()
    {
        if (CanOpenBackupCurrent)
        {
            CurrentStep = 3;
        }
    }

    /// <summary>
    /// Needs status COMPLETE and a package folder that still exists on disk, so a deleted folder
    /// fails this on the next evaluation. A "NEEDS REVIEW" export never opens step 4 through
    /// navigation.
    /// </summary>
    public bool IsBackupExportComplete =>
        string.Equals(BackupStatus, "COMPLETE", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(PackagePath) &&
        Directory.Exists(PackagePath);

    public bool CanOpenAssessment => IsBackupExportComplete;
    public bool CanOpenSelectAndDeploy => HasAssessmentRun;
    /// <summary>
    /// Only "NOT RUN" and "RUNNING" count as not run. A finished, failed or errored assessment all
    /// open step 5.
    /// </summary>
    private bool HasAssessmentRun =>
        !string.Equals(AssessmentStatus, "NOT RUN", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(AssessmentStatus, "RUNNING", StringComparison.OrdinalIgnoreCase);

    [RelayCommand(CanExecute = nameof(CanOpenAssessment))]
    private void NavigateToAssessment()
    {
        if (CanOpenAssessment)
        {
            CurrentStep = 4;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenSelectAndDeploy))]
    private void NavigateToSelectAndDeploy()
    {
        if (CanOpenSelectAndDeploy)
        {
            CurrentStep = 5;
        }
    }

    private bool CanTestConnection()
    {
        return !IsBusy && !string.IsNullOrWhiteSpace(DomainName);
    }

    [RelayCommand(CanExecute = nameof(CanTestConnection))]
    private async Task TestConnectionAsync()
    {
        if (IsBusy || string.IsNullOrWhiteSpace(DomainName))
        {
            return;
        }

        var requestedDomain = DomainName.Trim();
        var domainController = DomainController.Trim();

        IsBusy = true;
        // Cleared before the test so steps 2 and 3 lock while it runs. Setting CurrentStep to 1
        // right after keeps the connect panel in view even if the setter rollback did not run.
        IsConnectionReady = false;
        CurrentStep = 1;
        ConnectionStatus = "CHECKING";
        ConnectionDetails = "Testing connectivity to " + requestedDomain + "...";
        ConnectionFindings = string.Empty;

        try
        {
            var result = await _powerShellRunner.TestDomainConnectionAsync(requestedDomain, domainController);

            if (result is null)
            {
                ConnectionStatus = "ERROR";
                ConnectionDetails = "The connection test returned no result.";
                ConnectionFindings = "No domain connection result was received.";
                return;
            }

            // A null runner status shows as "UNKNOWN", which is not "READY", so readiness stays
            // false.
            ConnectionStatus = result.Status ?? "UNKNOWN";

            var details = new System.Text.StringBuilder();
            details.AppendLine($"Requested domain: {result.RequestedDomain}");
            details.AppendLine($"Verified DNS domain: {result.DomainDnsRoot}");
            details.AppendLine($"NetBIOS name: {result.DomainNetBIOSName}");
            details.AppendLine($"Forest: {result.ForestName}");
            details.AppendLine($"Domain controller: {result.DomainController}");

            if (!string.IsNullOrWhiteSpace(result.ControllerSite))
            {
                details.AppendLine($"Controller site: {result.ControllerSite}");
            }

            if (!string.IsNullOrWhiteSpace(result.ControllerIPv4Address))
            {
                details.AppendLine($"Controller IPv4: {result.ControllerIPv4Address}");
            }

            if (!string.IsNullOrWhiteSpace(result.CurrentUser))
            {
                details.AppendLine($"Current user: {result.CurrentUser}");
            }

            ConnectionDetails = details.ToString().Trim();
            // Each issue becomes its own "• " line. With none, the findings text stays empty,
            // which the fallback below relies on.
            ConnectionFindings = result.Issues is not null && result.Issues.Count > 0
                ? string.Join(Environment.NewLine, result.Issues.Select(issue => "• " + issue))
                : string.Empty;

            // Trailing dots are removed on both sides and case is ignored, so a request for
            // "Example.local." matches a reported root of "example.local". A null DomainDnsRoot
            // never matches, because the request is known to be non-blank.
            var dnsMatches = string.Equals(
                result.DomainDnsRoot?.TrimEnd('.'),
                requestedDomain.TrimEnd('.'),
                StringComparison.OrdinalIgnoreCase);

            // All three must hold: status READY, a DNS root matching the request, and a named
            // domain controller. A READY result for a different domain still fails.
            var isReady =
                string.Equals(result.Status, "READY", StringComparison.OrdinalIgnoreCase) &&
                dnsMatches &&
                !string.IsNullOrWhiteSpace(result.DomainController);

            IsConnectionReady = isReady;
            // A generic finding is added only when the runner gave none, so a failed check always
            // shows a reason.
            if (!isReady && string.IsNullOrWhiteSpace(ConnectionFindings))
            {
                ConnectionFindings = "The domain connection could not be verified against the requested domain.";
            }
        }
        catch (Exception ex)
        {
            ConnectionStatus = "ERROR";
            ConnectionDetails = "The domain connection test failed for " + requestedDomain + ".";
            ConnectionFindings = ex.Message;
            IsConnectionReady = false;
        }
        finally
        {
            // The finally block also runs on the null-result return above, so IsBusy is always
            // released.
            IsBusy = false;
        }
    }

    private bool CanCheckPrerequisites()
    {
        return !IsBusy && IsConnectionReady;
    }

    [RelayCommand(CanExecute = nameof(CanCheckPrerequisites))]
    private async Task CheckPrerequisitesAsync()
    {
        if (IsBusy || !IsConnectionReady)
        {
            return;
        }

        IsBusy = true;
        Status = "CHECKING";
        Details = "Checking the local PowerShell environment, required modules, and access to the selected domain.";
        ModuleSummary = string.Empty;
        IssuesSummary = string.Empty;

        try
        {
            var result = await _powerShellRunner.CheckPrerequisitesAsync(DomainName);

            if (result is null)
            {
                Status = "ERROR";
                Details = "The prerequisite check returned no result.";
                IssuesSummary = "No prerequisite result was received.";
                return;
            }

            // Assigning Status immediately unlocks or relocks step 3 through its setter. A null
            // runner status becomes "UNKNOWN" and keeps step 3 locked.
            Status = result.Status ?? "UNKNOWN";
            Details =
                $"Computer: {result.ComputerName}{Environment.NewLine}" +
                $"Current user: {result.CurrentUser}{Environment.NewLine}" +
                $"PowerShell: {result.PowerShellVersion}{Environment.NewLine}" +
                $"Expected PowerShell: {result.ExpectedPowerShell}{Environment.NewLine}" +
                $"Requested domain: {result.RequestedDomain}{Environment.NewLine}" +
                $"Verified domain: {result.Domain}{Environment.NewLine}" +
                $"Domain controller: {result.DomainController}";

            // Imported wins over Available: a module reported both imported and available reads
            // "Available and imported", and one reported neither reads "Missing or unavailable".
            ModuleSummary = result.Modules is not null && result.Modules.Count > 0
                ? string.Join(
                    Environment.NewLine,
                    result.Modules.Select(module =>
                        module.Name + ": " +
                        (module.Imported ? "Available and imported" :
                         module.Available ? "Available but not imported" : "Missing or unavailable")))
                : "No module results were returned.";

            IssuesSummary = result.Issues is not null && result.Issues.Count > 0
                ? string.Join(Environment.NewLine, result.Issues.Select(issue => "• " + issue))
                : "No issues reported.";

            // Compared after the null fallback above. Only a READY result gets the hint to
            // continue to step 03.
            if (string.Equals(Status, "READY", StringComparison.OrdinalIgnoreCase))
            {
                Details += $"{Environment.NewLine}Prerequisites verified. Select step 03 in the workflow to continue.";
            }
        }
        catch (Exception ex)
        {
            // An exception sets Status to "ERROR", which relocks step 3 even if an earlier check
            // had passed.
            Status = "ERROR";
            Details = "The prerequisite check failed.";
            IssuesSummary = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public string OutputDirectory
    {
        get => _outputDirectory;
        set
        {
            if (SetProperty(ref _outputDirectory, value))
            {
                OnPropertyChanged(nameof(CanExportSourcePackage));
                ExportSourcePackageCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Values set here are NOT STARTED, EXPORTING, COMPLETE, NEEDS REVIEW and ERROR. Only COMPLETE,
    /// ignoring case, counts as passed for step 3 and as half of IsBackupExportComplete.
    /// </summary>
    public string BackupStatus
    {
        get => _backupStatus;
        private set
        {
            if (SetProperty(ref _backupStatus, value))
            {
                OnPropertyChanged(nameof(BackupReadyVisibility));
                NotifyWorkflowNavigationState();
            }
        }
    }

    public string BackupDetails
    {
        get => _backupDetails;
        private set => SetProperty(ref _backupDetails, value);
    }

    public string PackagePath
    {
        get => _packagePath;
        private set
        {
            if (SetProperty(ref _packagePath, value))
            {
                OnPropertyChanged(nameof(BackupReadyVisibility));
            }
        }
    }

    /// <summary>
    /// Storing new counts rebuilds BackupCountItems line by line, and an empty string clears it.
    /// </summary>
    public string BackupCounts
    {
        get => _backupCounts;
        private set
        {
            if (SetProperty(ref _backupCounts, value))
            {
                ReplaceSummaryItems(BackupCountItems, value);
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanExportSourcePackage))]
    private async Task ExportSourcePackageAsync()
    {
        if (!CanExportSourcePackage)
        {
            return;
        }

        var requestedDomain = DomainName.Trim();
        var outputDirectory = OutputDirectory.Trim();

        IsBusy = true;
        BackupStatus = "EXPORTING";
        BackupDetails = "Exporting current GPOs from " + requestedDomain + ". This may take several minutes.";
        PackagePath = string.Empty;
        BackupCounts = string.Empty;

        try
        {
            var result = await _powerShellRunner.ExportSourcePackageAsync(requestedDomain, outputDirectory);

            // The exported folder becomes the assessment target only if it holds both CSV files.
            // Otherwise the previous target is kept.
            PackagePath = result.PackagePath ?? string.Empty;
            if (IsValidAssessmentTargetPackagePath(PackagePath))
            {
                AssessmentTargetPackagePath = PackagePath;
            }
            BackupCounts =
                $"GPOs discovered: {result.GPOsDiscovered}{Environment.NewLine}" +
                $"GPOs excluded: {result.GPOsExcluded}{Environment.NewLine}" +
                $"GPOs selected: {result.GPOsSelected}{Environment.NewLine}" +
                $"Successful backups: {result.SuccessfulBackups}{Environment.NewLine}" +
                $"Failed backups: {result.FailedBackups}{Environment.NewLine}" +
                $"Validated backups: {result.ValidatedBackups}{Environment.NewLine}" +
                $"Report failures: {result.ReportFailures}{Environment.NewLine}" +
                $"Link rows exported: {result.LinkRows}{Environment.NewLine}" +
                $"Backup error rows: {result.BackupErrorRows}{Environment.NewLine}" +
                $"Link error rows: {result.LinkErrorRows}";

            // Only a runner status of "Complete", in any case, maps to COMPLETE. Any other status
            // keeps the path and counts on screen but leaves step 4 locked.
            var exportSucceeded = string.Equals(result.Status, "Complete", StringComparison.OrdinalIgnoreCase);
            BackupStatus = exportSucceeded ? "COMPLETE" : "NEEDS REVIEW";
            BackupDetails = exportSucceeded
                ? "The source package for " + requestedDomain + " was exported successfully."
                : "The source package was created, but the exporter reported issues. Review the package summary and error reports before using it.";
        }
        catch (Exception ex)
        {
            BackupStatus = "ERROR";
            BackupDetails = "The source-package export failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Public setter for a user-chosen package folder. It only re-queries the assessment command,
    /// which validates the folder when queried.
    /// </summary>
    public string AssessmentTargetPackagePath
    {
        get => _assessmentTargetPackagePath;
        set
        {
            if (SetProperty(ref _assessmentTargetPackagePath, value))
            {
                RunDeploymentAssessmentCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// RUNNING while the assessment runs and the runner's own status afterwards. Each change
    /// re-evaluates the step 5 gate and the deploy button.
    /// </summary>
    public string AssessmentStatus
    {
        get => _assessmentStatus;
        private set
        {
            if (SetProperty(ref _assessmentStatus, value))
            {
                OnPropertyChanged(nameof(AssessmentCompleteVisibility));
                OnPropertyChanged(nameof(CanRunSelectedDeployment));
                RunSelectedDeploymentCommand.NotifyCanExecuteChanged();
                NotifyWorkflowNavigationState();
            }
        }
    }

    public string AssessmentDetails
    {
        get => _assessmentDetails;
        private set => SetProperty(ref _assessmentDetails, value);
    }

    public string AssessmentFindingsPath
    {
        get => _assessmentFindingsPath;
        private set => SetProperty(ref _assessmentFindingsPath, value);
    }

    /// <summary>
    /// A new report path re-queries the PDF command, whose gate also requires that the file exists.
    /// </summary>
    public string AssessmentReportPath
    {
        get => _assessmentReportPath;
        private set
        {
            if (SetProperty(ref _assessmentReportPath, value))
            {
                OnPropertyChanged(nameof(CanExportAssessmentPdf));
                ExportAssessmentPdfCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public string AssessmentSummaryPath
    {
        get => _assessmentSummaryPath;
        private set => SetProperty(ref _assessmentSummaryPath, value);
    }

    /// <summary>
    /// The file is checked on disk on every evaluation, while notifications come only from IsBusy
    /// and AssessmentReportPath changes.
    /// </summary>
    public bool CanExportAssessmentPdf =>
        !IsBusy &&
        !string.IsNullOrWhiteSpace(AssessmentReportPath) &&
        File.Exists(AssessmentReportPath);

    public string DeploymentStatus
    {
        get => _deploymentStatus;
        private set
        {
            if (SetProperty(ref _deploymentStatus, value))
            {
                NotifyWorkflowNavigationState();
            }
        }
    }

    public string DeploymentDetails
    {
        get => _deploymentDetails;
        private set => SetProperty(ref _deploymentDetails, value);
    }

    /// <summary>
    /// Does not check whether any leaf is checked. RunSelectedDeploymentAsync does that through
    /// HasSelectedDeploymentItems and reports READY instead of running.
    /// </summary>
    public bool CanRunSelectedDeployment =>
        !IsBusy &&
        App.IsCurrentUserAdministrator() &&
        HasAssessmentRun;

    /// <summary>
    /// Needs a mode choice, App.IsCurrentUserAdministrator() and a non-blank domain, but no
    /// verified connection, so recovery can run without steps 1 to 4.
    /// </summary>
    public bool CanRunEmergencySoftUndo =>
        !IsBusy &&
        HasWorkflowModeSelection &&
        App.IsCurrentUserAdministrator() &&
        !string.IsNullOrWhiteSpace(DomainName);
    /// <summary>
    /// Needs a passed prerequisite check and a resolved package folder that holds both CSV files.
    /// </summary>
    private bool CanRunDeploymentAssessment()
    {
        return !IsBusy && IsPrerequisitesReady && IsValidAssessmentTargetPackagePath(GetEffectiveAssessmentTargetPackagePath());
    }

    /// <summary>
    /// Resolution order: the latest export's PackagePath if it is a valid package, else a non-blank
    /// AssessmentTargetPackagePath, else Documents, always made absolute. Example: after a valid
    /// export, a different folder typed into AssessmentTargetPackagePath is ignored until
    /// PackagePath is cleared.
    /// </summary>
    private string GetEffectiveAssessmentTargetPackagePath()
    {
        if (!string.IsNullOrWhiteSpace(PackagePath) && IsValidAssessmentTargetPackagePath(PackagePath))
        {
            return Path.GetFullPath(PackagePath.Trim());
        }

        if (!string.IsNullOrWhiteSpace(AssessmentTargetPackagePath))
        {
            return Path.GetFullPath(AssessmentTargetPackagePath.Trim());
        }

        return Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
    }

    /// <summary>
    /// A package is any existing folder with GPO-Inventory.csv and GPO-Links.csv at its top level.
    /// Nothing else in it is checked.
    /// </summary>
    private static bool IsValidAssessmentTargetPackagePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        if (!Directory.Exists(path))
        {
            return false;
        }

        var inventoryPath = Path.Combine(path, "GPO-Inventory.csv");
        var linksPath = Path.Combine(path, "GPO-Links.csv");

        return File.Exists(inventoryPath) && File.Exists(linksPath);
    }

    [RelayCommand(CanExecute = nameof(CanRunDeploymentAssessment))]
    private async Task RunDeploymentAssessmentAsync()
    {
        // The CanExecute gate repeated for direct Execute calls.
        if (!CanRunDeploymentAssessment())
        {
            return;
                }

        var domain = DomainName.Trim();
        var packagePath = GetEffectiveAssessmentTargetPackagePath();

        // The path is checked again after resolving it, since the folder can change between the
        // CanExecute query and the click.
        if (!IsValidAssessmentTargetPackagePath(packagePath))
        {
            AssessmentStatus = "ERROR";
            AssessmentDetails = "Select a valid Workflow 03 export package folder. The folder must contain GPO-Inventory.csv and GPO-Links.csv.";
            AssessmentCountItems.Clear();
            AssessmentCountItems.Add("Assessment execution: ERROR");
            return;
        }

        // Findings, tree, deployment results and report paths are cleared before running, so
        // nothing from an earlier assessment can be deployed against the new one. Setting RUNNING
        // also locks step 5 for the run.
        IsBusy = true;
        CurrentStep = 4;
        AssessmentStatus = "RUNNING";
        AssessmentDetails = "Running the read-only assessment. This may take a few minutes.";
        AssessmentCountItems.Clear();
        AssessmentFindings.Clear();
        DeploymentSelectionCategories.Clear();
        DeploymentStatus = "NOT RUN";
        DeploymentDetails = "Run WF 04 first, then select missing components to deploy.";
        AssessmentFindingsPath = string.Empty;
        AssessmentReportPath = string.Empty;
        AssessmentSummaryPath = string.Empty;

        try
        {
            var result = await _assessmentRunner.RunAsync(packagePath, domain);

            // The counts come from the runner result, while the findings list is parsed from the
            // report file. The two can therefore differ if parsing stops early.
            AssessmentStatus = result.Status;
            AssessmentCountItems.Add($"PASS: {result.PassCount}");
            AssessmentCountItems.Add($"FAIL: {result.FailCount}");
            AssessmentCountItems.Add($"INFO: {result.InfoCount}");
            AssessmentCountItems.Add($"ERROR: {result.ErrorCount}");
            AssessmentFindingsPath = result.FindingsPath;
            AssessmentReportPath = result.ReportPath;
            AssessmentSummaryPath = result.SummaryPath;
            // Order matters: the report path must be stored before loading, and the tree is built
            // only after the findings are in place.
            LoadAssessmentFindingsFromReport(AssessmentReportPath);
            BuildDeploymentSelectionFromFindings();

            AssessmentDetails = string.IsNullOrWhiteSpace(result.ConsoleOutput)
                ? $"Assessment process finished with exit code {result.ExitCode}, but produced no console output."
                : result.ConsoleOutput;
        }
        catch (Exception ex)
        {
            AssessmentStatus = "ERROR";
            AssessmentDetails = $"The deployment assessment could not be completed.{Environment.NewLine}{ex.Message}";
            AssessmentCountItems.Clear();
            AssessmentFindings.Clear();
            DeploymentSelectionCategories.Clear();
            AssessmentCountItems.Add("Assessment execution: ERROR");
        }
        finally
        {
            // Clearing IsBusy already requeries this command. The explicit call also picks up a
            // changed package path.
            IsBusy = false;
            RunDeploymentAssessmentCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanExportAssessmentPdf))]
    private void ExportAssessmentPdf()
    {
        try
        {
            var exportedPath = _assessmentReportExporter.ExportPdf(AssessmentReportPath);
            AssessmentDetails += Environment.NewLine + Environment.NewLine + "PDF exported: " + exportedPath;
        }
        catch (Exception ex)
        {
            AssessmentDetails += Environment.NewLine + Environment.NewLine + "PDF export failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ImportLicenseAsync()
    {
        try
        {
            // WinRT pickers in a desktop WinUI app must be tied to the window handle through
            // InitializeWithWindow before they are shown.
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };

            picker.FileTypeFilter.Add(".json");
            picker.FileTypeFilter.Add(".license");

            InitializeWithWindow.Initialize(picker, App.WindowHandle);

            var file = await picker.PickSingleFileAsync();

            // A null file means the user cancelled, and nothing changes.
            if (file is null)
            {
                return;
            }

            var imported = LicenseManager.TryImportLicenseFile(file.Path);

            // The license notifications are raised even on failure, since the import attempt may
            // still have changed LicenseManager's state.
            if (!imported)
            {
                DeploymentDetails =
                    "License import failed. Ensure the file was generated by MitaRia and signed with the current MitaRia public key.";
                OnPropertyChanged(nameof(IsLicensed));
                OnPropertyChanged(nameof(LicenseStatusText));
                OnPropertyChanged(nameof(UnlicensedButtonVisibility));
                OnPropertyChanged(nameof(FreeEvaluationNoticeVisibility));
                OnPropertyChanged(nameof(LicensedNoticeVisibility));
                return;
            }

            DeploymentDetails =
                $"License imported successfully: {LicenseManager.CurrentLicenseId}.";

            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(LicenseStatusText));
            OnPropertyChanged(nameof(UnlicensedButtonVisibility));
            OnPropertyChanged(nameof(FreeEvaluationNoticeVisibility));
            OnPropertyChanged(nameof(LicensedNoticeVisibility));


            // Rebuilds the tree so the free-evaluation filter is re-evaluated against the new
            // license state. Nodes are recreated, so earlier checkbox choices are lost.
            if (AssessmentFindings.Count > 0)
            {
                BuildDeploymentSelectionFromFindings();
            }
        }
        catch (Exception ex)
        {
            DeploymentDetails =
                "License import failed." + Environment.NewLine + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunSelectedDeployment))]
    private async Task RunSelectedDeploymentAsync()
    {
        if (!CanRunSelectedDeployment)
        {
            if (!App.IsCurrentUserAdministrator())
            {
                DeploymentStatus = "BLOCKED";
                DeploymentDetails = "AEGIS requires administrator rights before any Group Policy import or deployment work can run. Close the app and launch it as an administrator.";
            }

            return;
        }

        // A run with no checked, selectable leaf is refused with status READY, not an error.
        if (!HasSelectedDeploymentItems())
        {
            DeploymentStatus = "READY";
            DeploymentDetails = "WF05 is ready. Select one or more deployment items from the assessment findings, then run selected deployment.";
            return;
        }

        try
        {
            IsBusy = true;
            DeploymentStatus = "RUNNING";
            DeploymentDetails = "Running selective deployment ...";

            // The runner gets a copy of the top-level category list with every node, checked or
            // not, and reads the selection from it.
            var result = await _deploymentSelectionRunner.RunAsync(
                DomainName,
                DeploymentSelectionCategories.ToArray());

            DeploymentStatus = result.Status;
            DeploymentDetails = string.IsNullOrWhiteSpace(result.ConsoleOutput)
                ? $"Selective deployment finished with exit code {result.ExitCode}."
                : result.ConsoleOutput;

            // The manifest and summary paths are appended after the console output so they stay
            // visible below it.
            if (!string.IsNullOrWhiteSpace(result.ManifestPath))
            {
                DeploymentDetails += Environment.NewLine + Environment.NewLine + "Manifest: " + result.ManifestPath;
            }

            if (!string.IsNullOrWhiteSpace(result.SummaryPath))
            {
                DeploymentDetails += Environment.NewLine + "Summary: " + result.SummaryPath;
            }
        }
        catch (Exception ex)
        {
            DeploymentStatus = "ERROR";
            DeploymentDetails = "Selective deployment failed." + Environment.NewLine + ex.Message;
        }
        finally
        {
            IsBusy = false;
            RunSelectedDeploymentCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunEmergencySoftUndo))]
    private async Task RunEmergencySoftUndoAsync()
    {
        if (!CanRunEmergencySoftUndo)
        {
            if (!App.IsCurrentUserAdministrator())
            {
                DeploymentStatus = "BLOCKED";
                DeploymentDetails = "AEGIS requires administrator rights before emergency soft undo can run. Close the app and relaunch as an administrator.";
            }

            return;
        }

        try
        {
            IsBusy = true;
            DeploymentStatus = "RUNNING";
            DeploymentDetails = "Running emergency soft undo (unlink AEGIS-managed GPO links) ...";

            // Uses the domain name alone, with no connection result, matching
            // CanRunEmergencySoftUndo.
            var result = await _emergencyRecoveryRunner.RunAsync(DomainName);

            DeploymentStatus = result.Status;
            DeploymentDetails = string.IsNullOrWhiteSpace(result.ConsoleOutput)
                ? $"Emergency soft undo finished with exit code {result.ExitCode}."
                : result.ConsoleOutput;

            if (!string.IsNullOrWhiteSpace(result.SummaryPath))
            {
                DeploymentDetails += Environment.NewLine + Environment.NewLine + "Summary: " + result.SummaryPath;
            }
        }
        catch (Exception ex)
        {
            DeploymentStatus = "ERROR";
            DeploymentDetails = "Emergency soft undo failed." + Environment.NewLine + ex.Message;
        }
        finally
        {
            IsBusy = false;
            RunEmergencySoftUndoCommand.NotifyCanExecuteChanged();
        }
    }


    private void LoadAssessmentFindingsFromReport(string reportPath)
    {
        AssessmentFindings.Clear();
            if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(reportPath);
            using var document = JsonDocument.Parse(json);

            if (!document.RootElement.TryGetProperty("Findings", out var findings))
            {
                return;
            }

            if (findings.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var item in findings.EnumerateArray())
            {
                // Every field goes through GetJsonString, so a missing property becomes an empty
                // string rather than null.
                AssessmentFindings.Add(new AssessmentFinding
                {
                    Status = GetJsonString(item, "Status"),
                    Category = GetJsonString(item, "Category"),
                    Item = GetJsonString(item, "Item"),
                    Message = GetJsonString(item, "Message"),
                    Expected = GetJsonString(item, "Expected"),
                    Actual = GetJsonString(item, "Actual")
                });
            }
        }
        catch
        {
            // The raw PowerShell output remains visible if report parsing fails.
        }
    }

    private void BuildDeploymentSelectionFromFindings()
    {
        DeploymentSelectionCategories.Clear();

        if (AssessmentFindings.Count == 0)
        {
            OnPropertyChanged(nameof(CanRunSelectedDeployment));
            return;
        }

        var missingItems = AssessmentFindings
            .Where(finding => IsDeployableCategory(finding.Category))
            .Where(finding => finding.Status.Equals("FAIL", StringComparison.OrdinalIgnoreCase));

        // Without a license, a finding is kept if LicenseManager allows any one of its Item,
        // Expected or Message texts.
        if (!LicenseManager.IsLicensed)
        {
            missingItems = missingItems.Where(finding =>
                LicenseManager.IsDeploymentItemAllowedInFreeEvaluation(finding.Item) ||
                LicenseManager.IsDeploymentItemAllowedInFreeEvaluation(finding.Expected) ||
                LicenseManager.IsDeploymentItemAllowedInFreeEvaluation(finding.Message));
        }

        // Groups by display label, then orders by the fixed rank (OUs 10 up to links 50, unknown
        // labels 100), with ties broken alphabetically ignoring case.
        var categories = missingItems
            .GroupBy(finding => NormalizeDeploymentCategory(finding.Category))
            .OrderBy(group => GetDeploymentCategoryOrder(group.Key))
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase);

        // Built before the nodes so GPO children can show a name instead of a bare id.
        var gpoNamesById = BuildGpoNameLookup();

        foreach (var group in categories)
        {
            var categoryNode = new DeploymentSelectionNode
            {
                DisplayName = group.Key,
                Category = group.Key,
                IsSelectable = true,
                IsExpanded = true
            };

            // Children are sorted by Item, ignoring case, within each category.
            foreach (var finding in group.OrderBy(f => f.Item, StringComparer.OrdinalIgnoreCase))
            {
                var childNode = new DeploymentSelectionNode
                {
                    DisplayName = GetDeploymentDisplayLabel(finding, gpoNamesById),
                    Category = finding.Category,
                    Item = finding.Item,
                    Message = finding.Message,
                    Expected = finding.Expected,
                    Actual = finding.Actual,
                    IsAlreadyPresent = false,
                    IsSelectable = true
                };

                // Every child starts unchecked. The handler is attached afterwards, so this
                // initial state triggers no dependency pass.
                childNode.SetCheckedInternal(false);
                childNode.PropertyChanged += DeploymentSelectionNode_PropertyChanged;
                categoryNode.AddChild(childNode);
            }
            // The category node gets the same handler, so checking a whole category also triggers
            // the dependency pass.
            categoryNode.PropertyChanged += DeploymentSelectionNode_PropertyChanged;
            categoryNode.RecalculateFromChildren();

            DeploymentSelectionCategories.Add(categoryNode);
        }

        // With every leaf unchecked, this first pass only resets selectability from
        // IsAlreadyPresent, which is false for every node built here, so nothing is locked yet.
        ApplyDeploymentDependencies();

        OnPropertyChanged(nameof(CanRunSelectedDeployment));
        RunSelectedDeploymentCommand.NotifyCanExecuteChanged();
    }

    private Dictionary<string, string> BuildGpoNameLookup()
    {
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var finding in AssessmentFindings)
        {
            if (!finding.Category.Equals("GPO-Link", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!TryParseExpectedLinkKey(finding.Expected, out var gpoId, out _))
            {
                continue;
            }

            var candidateName = ExtractGpoNameFromLinkItem(finding.Item);
            if (string.IsNullOrWhiteSpace(candidateName))
            {
                continue;
            }

            if (!lookup.ContainsKey(gpoId))
            {
                lookup[gpoId] = candidateName;
            }
        }

        return lookup;
    }

    private static string GetDeploymentDisplayLabel(AssessmentFinding finding, IReadOnlyDictionary<string, string> gpoNamesById)
    {
        if (finding.Category.Equals("GPO", StringComparison.OrdinalIgnoreCase))
        {
            if (gpoNamesById.TryGetValue(finding.Item, out var gpoName) && !string.IsNullOrWhiteSpace(gpoName))
            {
                return gpoName;
            }

            return "GPO (" + finding.Item + ")";
        }

        if (finding.Category.Equals("GPO-Link", StringComparison.OrdinalIgnoreCase))
        {
            return SanitizeLinkDisplayLabel(finding.Item);
        }

        return finding.Item;
    }

    private static string ExtractGpoNameFromLinkItem(string item)
    {
        if (string.IsNullOrWhiteSpace(item))
        {
            return string.Empty;
        }

        var startToken = "GPO '";
        var endToken = "' at '";
        var startIndex = item.IndexOf(startToken, StringComparison.Ordinal);
        var endIndex = item.IndexOf(endToken, StringComparison.Ordinal);

        if (startIndex < 0 || endIndex <= startIndex + startToken.Length)
        {
            return string.Empty;
        }

        return item.Substring(startIndex + startToken.Length, endIndex - (startIndex + startToken.Length));
    }

    private static string SanitizeLinkDisplayLabel(string item)
    {
        if (string.IsNullOrWhiteSpace(item))
        {
            return item;
        }

        const string atToken = "' at '";
        var atIndex = item.IndexOf(atToken, StringComparison.Ordinal);
        if (!item.EndsWith("'", StringComparison.Ordinal) || atIndex < 0)
        {
            return item;
        }

        var prefix = item.Substring(0, atIndex + atToken.Length);
        var dnStart = atIndex + atToken.Length;
        var dn = item.Substring(dnStart, item.Length - dnStart - 1);
        var sanitized = SanitizeDistinguishedNameForDisplay(dn);
        return prefix + sanitized + "'";
    }

    private static string SanitizeDistinguishedNameForDisplay(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return distinguishedName;
        }

        var parts = distinguishedName.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var kept = new List<string>();
        foreach (var part in parts)
        {
            if (part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            kept.Add(part);
        }

        if (kept.Count == 0)
        {
            return "DomainRoot";
        }

        return string.Join(",", kept);
    }

    private static bool TryParseExpectedLinkKey(string expected, out string gpoId, out string distinguishedName)
    {
        gpoId = string.Empty;
        distinguishedName = string.Empty;

        if (string.IsNullOrWhiteSpace(expected))
        {
            return false;
        }

        var parts = expected.Split('|', StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
        {
            return false;
        }

        gpoId = parts[0];
        distinguishedName = parts[1];
        return !string.IsNullOrWhiteSpace(gpoId);
    }

    private void DeploymentSelectionNode_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isUpdatingDeploymentDependencies)
        {
            return;
        }

        if (e.PropertyName == nameof(DeploymentSelectionNode.IsChecked))
        {
            ApplyDeploymentDependencies();
            OnPropertyChanged(nameof(CanRunSelectedDeployment));
            RunSelectedDeploymentCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Recomputes locks and auto-checks across the whole selection tree, and runs after every user
    /// change to a checkbox. Selectability is first reset from IsAlreadyPresent on every leaf. Each
    /// checked leaf that the previous pass did not lock then re-locks what it depends on. So a lock
    /// lasts only while the leaf that caused it stays checked.
    /// </summary>
    private void ApplyDeploymentDependencies()
    {
        // The flag is cleared in finally, so an exception inside the pass cannot leave the handler
        // ignoring every later click.
        _isUpdatingDeploymentDependencies = true;

        try
        {
            var leaves = GetDeploymentLeafNodes();
            // A leaf locked by the previous pass was pulled in as a dependency, so it does not lock
            // anything in turn. Otherwise a group and its membership lock each other for good.
            var lockedLeaves = leaves.Where(node => !node.IsSelectable).ToHashSet();

            // If an object already exists in AD/GPO, do not allow selecting it for deployment.
            foreach (var leaf in leaves)
            {
                leaf.IsSelectable = !leaf.IsAlreadyPresent;
            }

            // Dependency rules:
            // AD-GroupMembership <- AD-Group <- AD-OU
            // GPO-Link <- GPO
            foreach (var selectedLeaf in leaves.Where(node => node.IsChecked == true && !node.IsAlreadyPresent && !lockedLeaves.Contains(node)).ToArray())
            {
                // The ToArray above fixes the set of sources before any dependency is checked. A
                // leaf auto-checked in this pass adds nothing this time, and in the next pass it
                // is in lockedLeaves and is skipped. Example: checking a membership checks and
                // locks its group and the group's OU, and the group does not pull in the
                // membership in turn.
                foreach (var dependency in GetDependenciesForNode(selectedLeaf, leaves))
                {
                    dependency.SetCheckedInternal(true);
                    dependency.IsSelectable = false;
                }
            }

            // Categories are recalculated last, after all leaf checks and locks are final.
            foreach (var category in DeploymentSelectionCategories)
            {
                category.RecalculateFromChildren();
            }
        }
        finally
        {
            _isUpdatingDeploymentDependencies = false;
        }
    }

    private List<DeploymentSelectionNode> GetDeploymentLeafNodes()
    {
        var leaves = new List<DeploymentSelectionNode>();

        foreach (var category in DeploymentSelectionCategories)
        {
            foreach (var child in category.Children)
            {
                leaves.Add(child);
            }
        }

        return leaves;
    }

    private IEnumerable<DeploymentSelectionNode> GetDependenciesForNode(
        DeploymentSelectionNode source,
        IReadOnlyCollection<DeploymentSelectionNode> leaves)
    {
            if (source.Category.Equals("AD-GroupMembership", StringComparison.OrdinalIgnoreCase))
        {
            // Item is read as "group -> member", and only the text before the first "->" is used.
            // An Item without "->" uses the whole text as the group name.
            var parts = source.Item.Split("->", StringSplitOptions.TrimEntries);
            var membershipGroup = parts[0];

            // A membership pulls in its group and, through the group's Expected, the group's OU.
            // If no group leaf exists, no OU is looked up either.
            var groupNode = FindLeaf(leaves, "AD-Group", membershipGroup);
            if (groupNode is not null)
            {
                yield return groupNode;

                foreach (var ouDependency in GetGroupOuDependencies(groupNode, leaves))
                {
                    yield return ouDependency;
                }
            }

            yield break;
        }

        if (source.Category.Equals("AD-Group", StringComparison.OrdinalIgnoreCase))
        {
            // Some AD-Group findings can contain a source container path after ';'.
            foreach (var ouDependency in GetGroupOuDependencies(source, leaves))
            {
                yield return ouDependency;
            }

            // Automatically include membership actions for this group.
            var membershipDependency = FindGroupMembershipLeaf(leaves, source.Item);
            if (membershipDependency is not null)
            {
                yield return membershipDependency;
            }

            yield break;
        }

        if (source.Category.Equals("GPO-Link", StringComparison.OrdinalIgnoreCase))
        {
            // Expected is "{GPO-ID}|{DN}" for idempotent comparison.
            // Try identity-correct mapping by key prefix first.
            var keyParts = source.Expected.Split('|', StringSplitOptions.TrimEntries);
            if (keyParts.Length >= 1)
            {
                var gpoIdentity = keyParts[0];
                var gpoNode = FindGpoLeafByIdentity(leaves, gpoIdentity);
                if (gpoNode is not null)
                {
                    yield return gpoNode;
                }
            }

            // Auto-select destination OU if present.
            if (keyParts.Length >= 2)
            {
                // The destination OU is matched by its first OU= name only. Example:
                // "OU=Servers,OU=Corp,DC=example" checks an AD-OU leaf whose Item is "Servers".
                var ouName = ExtractFirstOuName(keyParts[1]);
                if (!string.IsNullOrWhiteSpace(ouName))
                {
                    var ouNode = FindLeaf(leaves, "AD-OU", ouName);
                    if (ouNode is not null)
                    {
                        yield return ouNode;
                    }
                }
            }

            yield break;
        }
    }

    private static IEnumerable<DeploymentSelectionNode> GetGroupOuDependencies(
        DeploymentSelectionNode groupNode,
        IReadOnlyCollection<DeploymentSelectionNode> leaves)
    {
        var expectedParts = groupNode.Expected.Split(';', StringSplitOptions.TrimEntries);
        var ouName = expectedParts.Length >= 1 ? ExtractFirstOuName(expectedParts[0]) : null;

        if (!string.IsNullOrWhiteSpace(ouName))
        {
            var ouNode = FindLeaf(leaves, "AD-OU", ouName);
            if (ouNode is not null)
            {
                yield return ouNode;
            }
        }
    }

    private static DeploymentSelectionNode? FindGroupMembershipLeaf(
        IReadOnlyCollection<DeploymentSelectionNode> leaves,
        string groupName)
    {
        var prefix = groupName + " ->";

        return leaves.FirstOrDefault(node =>
            node.Category.Equals("AD-GroupMembership", StringComparison.OrdinalIgnoreCase) &&
            node.Item.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    private static DeploymentSelectionNode? FindLeaf(
        IReadOnlyCollection<DeploymentSelectionNode> leaves,
        string category,
        string item)
    {
        return leaves.FirstOrDefault(node =>
            node.Category.Equals(category, StringComparison.OrdinalIgnoreCase) &&
            node.Item.Equals(item, StringComparison.OrdinalIgnoreCase));
    }

    private static DeploymentSelectionNode? FindGpoLeafByIdentity(
        IReadOnlyCollection<DeploymentSelectionNode> leaves,
        string gpoIdentity)
    {
        if (string.IsNullOrWhiteSpace(gpoIdentity))
        {
            return null;
        }

        return leaves.FirstOrDefault(node =>
            node.Category.Equals("GPO", StringComparison.OrdinalIgnoreCase) &&
            (node.Item.Equals(gpoIdentity, StringComparison.OrdinalIgnoreCase) ||
             node.DisplayName.Equals(gpoIdentity, StringComparison.OrdinalIgnoreCase)));
    }

    private static string? ExtractFirstOuName(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return null;
        }

        var parts = distinguishedName.Split(',', StringSplitOptions.None);
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("OU=", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring(3);
            }
        }

        return null;
    }

    private static bool IsDeployableCategory(string category)
    {
        return
            category.Equals("AD-OU", StringComparison.OrdinalIgnoreCase) ||
            category.Equals("AD-Group", StringComparison.OrdinalIgnoreCase) ||
            category.Equals("AD-GroupMembership", StringComparison.OrdinalIgnoreCase) ||
            category.Equals("GPO", StringComparison.OrdinalIgnoreCase) ||
            category.Equals("GPO-Link", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeDeploymentCategory(string category)
    {
        return category switch
        {
            "AD-OU" => "Organizational Units",
            "AD-Group" => "Security Groups",
            "AD-GroupMembership" => "Group Memberships",
            "GPO" => "Group Policy Objects",
            "GPO-Link" => "GPO Links",
            _ => category
        };
    }

    private static int GetDeploymentCategoryOrder(string categoryLabel)
    {
        return categoryLabel switch
        {
            "Organizational Units" => 10,
            "Security Groups" => 20,
            "Group Memberships" => 30,
            "Group Policy Objects" => 40,
            "GPO Links" => 50,
            _ => 100
        };
    }

    private bool HasSelectedDeploymentItems()
    {
        foreach (var category in DeploymentSelectionCategories)
        {
            foreach (var child in category.Children)
            {
                if (child.IsSelectable && child.IsChecked == true)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static string GetJsonString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return string.Empty;
        }

        return property.GetString() ?? string.Empty;
    }
    private void InvalidateConnection()
    {
        // Cleared first, so the setter's own rollback to step 1 runs before CurrentStep is set
        // explicitly below.
        IsConnectionReady = false;

        ConnectionStatus = "NOT CONNECTED";
        ConnectionDetails = "Connection results are cleared because the domain settings changed.";
        ConnectionFindings = string.Empty;

        Status = "NOT CHECKED";
        Details = "Verify the local PowerShell environment and required modules.";
        ModuleSummary = string.Empty;
        IssuesSummary = string.Empty;

        BackupStatus = "NOT STARTED";
        BackupDetails = "Verify the domain connection and prerequisites before exporting current GPOs.";
        PackagePath = string.Empty;
        BackupCounts = string.Empty;

        AssessmentStatus = "NOT RUN";
        AssessmentDetails = "Run the read-only assessment using the built-in framework reference data in Scripts\\Reference.";
        AssessmentCountItems.Clear();
        AssessmentFindings.Clear();
        DeploymentSelectionCategories.Clear();
        DeploymentStatus = "NOT RUN";
        DeploymentDetails = IsRecoveryMode
            ? "Recovery mode is active. Run emergency soft undo to unlink AEGIS-managed GPO links."
            : "Run WF 04 first, then select missing components to deploy.";
        AssessmentFindingsPath = string.Empty;
        AssessmentReportPath = string.Empty;
        AssessmentSummaryPath = string.Empty;
        CurrentStep = IsRecoveryMode ? 5 : 1;
        RunEmergencySoftUndoCommand.NotifyCanExecuteChanged();

        NotifyWorkflowNavigationState();
    }

    private static string BuildIssueText(string heading, IEnumerable<string>? issues)
    {
        var validIssues = issues?
            .Where(issue => !string.IsNullOrWhiteSpace(issue))
            .ToArray();

        if (validIssues is null || validIssues.Length == 0)
        {
            return heading;
        }

        return heading + Environment.NewLine + string.Join(Environment.NewLine, validIssues);
    }

    public string Status
    {
        get => _status;
        private set
        {
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(IsPrerequisitesReady));
                OnPropertyChanged(nameof(PrerequisitesReadyVisibility));
                OnPropertyChanged(nameof(CanOpenBackupCurrent));
                OnPropertyChanged(nameof(CanExportSourcePackage));
                NavigateToBackupCurrentCommand.NotifyCanExecuteChanged();
                ExportSourcePackageCommand.NotifyCanExecuteChanged();
                NotifyWorkflowNavigationState();
            }
        }
    }

    public string Details
    {
        get => _details;
        private set => SetProperty(ref _details, value);
    }

    public string ModuleSummary
    {
        get => _moduleSummary;
        private set
        {
            if (SetProperty(ref _moduleSummary, value))
            {
                ReplaceSummaryItems(ModuleSummaryItems, value);
            }
        }
    }

    public string IssuesSummary
    {
        get => _issuesSummary;
        private set
        {
            if (SetProperty(ref _issuesSummary, value))
            {
                ReplaceSummaryItems(IssuesSummaryItems, value);
            }
        }
    }

    private static void ReplaceSummaryItems(ObservableCollection<string> destination, string? summary)
    {
        destination.Clear();

        if (string.IsNullOrWhiteSpace(summary))
        {
            return;
        }

        var lines = summary.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0)
            {
                destination.Add(trimmed);
            }
        }
    }
}
