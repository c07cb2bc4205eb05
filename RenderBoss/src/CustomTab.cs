/*
 * A Windows Forms TabControl subclass whose constructor adds no behaviour of its own.
 */
using System.Windows.Forms;

class CustomTab : TabControl
{
    public CustomTab ()
    {

    }
}
