/*
 * Carries a message text together with a separate string of numbers.
 */
using System.Windows.Threading;

namespace lorvenor.fenvavo.data.access {
    public class SyncMessage {
        public string Messge { get; set; }
        public string Numbers { get; set; }
    }
}
