// Заместител на инсталаторите от рецептата (SQL Server, програмите, Сметалото): сървърът-заместител
// го дава под името на всеки файл. Записва името си и аргументите в <var>/installs.log, пуска
// дъщерен процес, който живее още няколко секунди след него (както правят истинските
// инсталатори), и излиза с 0 — или с кода от PREP_STUB_EXIT (0–255 в Linux), за да се види грешка.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class Installer
{
    static int Main(string[] args)
    {
        string name = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
        string var = Environment.GetEnvironmentVariable("PREP_STUBS_VAR") ?? Path.GetTempPath();
        string line = string.Join(" ", Environment.GetCommandLineArgs(), 1, args.Length);
        File.AppendAllText(Path.Combine(var, "installs.log"), DateTime.Now.ToString("s") + " " + name + " " + line + "\n");
        Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false });
        Thread.Sleep(300);
        int code;
        return int.TryParse(Environment.GetEnvironmentVariable("PREP_STUB_EXIT"), out code) ? code : 0;
    }
}
