/*
 * WPF application class for the program; it adds no members of its own.
 */
using System.Windows;

namespace SystemWatchAdministrator
{
    public class App : Application
    {
    }
}
