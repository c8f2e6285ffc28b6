/*
 * Supplies a WinForms application context whose constructor creates the ViewManager held in its
 * public field.
 */
using System.Windows;
using System.Windows.Forms;

namespace SystemTrayApp
{
  public class STAApplicationContext : ApplicationContext
  {
    public ViewManager _viewManager;

    public STAApplicationContext() => this._viewManager = new ViewManager();

    protected override void Dispose(bool disposing)
    {
    }
  }
}
