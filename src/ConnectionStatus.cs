/*
 * Declares five numbered connection stages, INIT (0) through ERROR (4).
 */
using System.Windows.Forms;
using AxMSTSCLib;
using MSTSCLib;

namespace RDCShell
{
    public enum ConnectionStatus
    {
        INIT = 0,
        CONN = 1,
        LOAD = 2,
        DONE = 3,
        ERROR = 4
    }
}
