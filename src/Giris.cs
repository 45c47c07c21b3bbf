/*
 * Entry point that hands a new FirinRotaSektoru and the command-line arguments to Calistir,
 * returning its result as the exit code.
 */
using System;
using System.Windows.Controls;
using CY.Veri;
using BaslaFramework = CY.Arayuz.Baslat;

namespace FirinRota;

public static class Giris
{
    [STAThread]
    public static int Main(string[] args)
    {
        Sektor sektor = new FirinRotaSektoru();
        return BaslaFramework.Calistir(sektor, args);
    }
}
