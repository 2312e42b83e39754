/*
 * Passes a new SuNobetiProSektoru and the arguments to Baslat.Calistir; its result becomes the
 * exit code.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace SuNobetiPro {
public static class Giris {
/// <summary>
/// Runs the main thread in a single-threaded COM apartment.
/// </summary>
[STAThread]
public static int Main(string[] args) {
return Baslat.Calistir(new SuNobetiProSektoru(), args);
}
}
}
