using System.Windows.Forms;

namespace CrimpControlSoftware
{
    /// <summary>
    /// A status lamp. The tool window creates and names its lamps but does not show them.
    /// </summary>
    public class LedControl : Control
    {
    }
}
