/*
 * Sets the resource and thread cultures from a "culture" init parameter and then shows MainPage.
 * If that parameter is missing or not a valid culture name, it falls back to en-US. When no
 * debugger is attached, unhandled exceptions are marked handled and passed to the host page as a
 * thrown JavaScript error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Threading;
using ConfigBackupRestore.Resources;
using System.Threading;
using System.Globalization;
using System.Windows.Browser;

namespace ConfigBackupRestore
{
  public partial class App : Application
  {
    public App()
    {
      this.Startup += this.Application_Startup;
      this.Exit += this.Application_Exit;
      this.UnhandledException += this.Application_UnhandledException;

      InitializeComponent();

    }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
      CultureInfo culture;
      if (Application.Current.Host.InitParams.ContainsKey("culture"))
      {
        try
        {
          culture = new CultureInfo(e.InitParams["culture"]);
        }
        catch
        {
          culture = new CultureInfo("en-US");
        }
      }
      else
      {
        culture = new CultureInfo("en-US");
      }

      // This must run before MainPage is built below, because its constructor reads the button
      // captions from Strings.
      Strings.Culture = culture;
      Thread.CurrentThread.CurrentCulture = culture;
      Thread.CurrentThread.CurrentUICulture = culture;

     this.RootVisual = new MainPage();
     
    }

    private void Application_Exit(object sender, EventArgs e)
    {

    }

    private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
    {

      if (!Debugger.IsAttached)
      {

        e.Handled = true;
        // The report is deferred through the dispatcher rather than raised inside the exception
        // event.
        Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
      }
    }

    private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
    {
      try
      {
        string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
        // Double quotes become single quotes and CRLF becomes a literal backslash-n, so the
        // message fits inside the double-quoted JavaScript string literal built below.
        errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", @"\n");

        HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight 2 Application " + errorMsg + "\");");
      }
      catch (Exception)
      {
      }
    }
  }
}
