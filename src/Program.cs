/*
 * Chooses the launch mode from the command line. Test switches run and return their own exit code.
 * --startup or --next run one background pass with no window, and anything else opens the settings
 * window under the app theme.
 */
namespace NorvaNo;
static class Program
{
  [STAThread]
  private static int Main(string[] args)
  {
    System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
    System.Windows.Forms.Application.EnableVisualStyles();
    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

    if(args.Contains("--self-test"))return SelfTest.Run();
    if(args.Contains("--render-ui"))return UiSmokeTest.Run();
    bool automatic=args.Contains("--startup")||args.Contains("--next");
    try
    {
      if(automatic)
      {
        // The background pass is cancelled after 15 minutes so an automatic launch cannot hang.
        using var cancellation=new CancellationTokenSource(TimeSpan.FromMinutes(15));
        Runner.Run(State.Load<Settings>("settings.json"),State.LoadSecrets(),
          forceApply:false,startup:args.Contains("--startup"),progress:null,ct:cancellation.Token).GetAwaiter().GetResult();
      }
      else
      {
        var app=new System.Windows.Application();
        DesktopTheme.Install(app);
        app.Run(new SettingsWindow());
      }
      return 0;
    }
    catch(Exception)
    {
      // Background launches must never surface a visible error. Explicit launches explain the failure.
      if(!automatic)System.Windows.Forms.MessageBox.Show("WallRove could not open. Check that your saved settings are readable by this Windows user.","WallRove");
      // Exit code 1 marks any failure, in either mode.
      return 1;
    }
  }
}
