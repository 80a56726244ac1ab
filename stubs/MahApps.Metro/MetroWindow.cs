// Stand-in for MahApps.Metro's MetroWindow, which no package registry serves. It is a plain WPF
// window; this program sets nothing on it beyond what Window has.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
