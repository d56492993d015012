/*
 * Declares two event-handler delegate types, each receiving the sender and a matching event-args
 * object.
 */
using System.Windows.Forms;

namespace WindowsControlLibrary.Mandanten
    {
    public delegate void ParserEventHandler(object sender, ParserEventArgs e);

    public delegate void TabStructChangedEventHandler(object sender, TabStructChangedEventArgs e);
    }
