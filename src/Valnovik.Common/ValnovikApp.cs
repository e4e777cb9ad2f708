/*
 * Starts a product's window: turns on visual styles and GDI text rendering, runs the form until it
 * closes, then returns 0.
 */
using System.Windows.Forms;

namespace Valnovik.Common;

/// <summary>The start of a VALNOVIK app's window.</summary>
public static class ValnovikApp
{
    public static int Run(ProductInfo product, string[] args, Func<Form> create)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(create());
        return 0;
    }
}
