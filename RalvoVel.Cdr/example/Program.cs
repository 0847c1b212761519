/*
 * Does CorelDRAW's part for the docker, on Windows only: puts a DockerUI into a window as
 * CorelDRAW puts it into a docker, so the docker starts the panel beside it.
 */
using System;
using System.Windows;

namespace RalvoVel.Cdr.Example
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            new Application().Run(new Window { Title = "字迹 docker example", Width = 360, Height = 720, Content = new DockerUI(null) });
        }
    }
}
