/*
 * Sets up the main window and opens the tool windows. The data folder is the first command-line
 * argument if one is given, otherwise the current directory. Each window or service is built from
 * the text box's value at click time, so editing the folder takes effect on the next action. The
 * alert view gets a factory rather than a provider, so each call picks local files or the remote
 * API according to the state at that moment.
 */
using System.IO;
using System.Windows;
using PlcAnalyzer.Database;
using PlcAnalyzer.Services;
using PlcAnalyzer.Views;

namespace PlcAnalyzer;

/// <summary>
/// メインウィンドウ（データフォルダ、リモート接続、各画面の起動）
/// </summary>
public partial class MainWindow : Window
{
    private readonly SettingsDatabaseService _settingsDatabaseService = new();
    private ApiClientService? _apiClientService;

    public MainWindow()
    {
        InitializeComponent();
        var args = Environment.GetCommandLineArgs();
        DataFolderTextBox.Text = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
        _settingsDatabaseService.InitializeDatabase();
        AlertViewHost.Content = new AlertSettingsView(_settingsDatabaseService, CreateDeviceDataProvider);
    }

    private string DataFolder => DataFolderTextBox.Text;

    /// <summary>
    /// Checking the box alone is not enough: unless a client exists and reports IsConnected, data
    /// comes from the local folder.
    /// </summary>
    private bool IsRemoteMode => RemoteModeCheckBox.IsChecked == true && _apiClientService?.IsConnected == true;

    private DatabaseService CreateDatabaseService() => new DatabaseService(DataFolder, true);

    private IDeviceDataProvider CreateDeviceDataProvider() =>
        IsRemoteMode ? _apiClientService! : new DeviceDataService(CreateDatabaseService());

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // The earlier client is disposed before it is replaced, so repeated connects don't leave
        // old clients undisposed.
        _apiClientService?.Dispose();
        _apiClientService = new ApiClientService(UrlTextBox.Text, ApiKeyTextBox.Text);
        ConnectionStatusText.Text = "接続中...";
        ConnectionStatusText.Text = await _apiClientService.TestConnectionAsync()
            ? "接続OK"
            : _apiClientService.LastError ?? "";
    }

    private void QueryBuilderButton_Click(object sender, RoutedEventArgs e)
    {
        new QueryBuilderWindow(CreateDatabaseService(), _apiClientService, IsRemoteMode) { Owner = this }.ShowDialog();
    }

    private void MergeExportButton_Click(object sender, RoutedEventArgs e)
    {
        new MergeExportWindow(CreateDatabaseService()) { Owner = this }.ShowDialog();
    }

    private void McpSetupButton_Click(object sender, RoutedEventArgs e)
    {
        new McpSetupWindow(DataFolder) { Owner = this }.ShowDialog();
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        new McpDetailedHelpWindow(DataFolder) { Owner = this }.ShowDialog();
    }
}
