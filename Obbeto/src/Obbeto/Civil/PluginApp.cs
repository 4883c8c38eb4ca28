/*
 * Plugin entry point that AutoCAD calls on load. Initialize prints the loaded version, starts
 * label leader tracking and the label grip, and registers ribbon buttons unless it is running in
 * the console host. Each step has its own try block, so one failure is reported and the remaining
 * steps still run.
 */
using System;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Runtime;

namespace Obbeto.Civil;

public sealed class PluginApp : IExtensionApplication
{
    public void Initialize()
    {
        var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
        try
        {
            // ToString(3) prints major.minor.build; any error in this greeting is ignored.
            var v = typeof(PluginApp).Assembly.GetName().Version!;
            ed?.WriteMessage($"\nКартограмма земляных масс {v.ToString(3)} загружена. Команда: KG, вкладка PrilaRel");
        }
        catch (Exception) { }

        try
        {
            Drawing.LabelLeaders.Start();
        }
        catch (Exception ex)
        {
            ed?.WriteMessage($"\nКартограмма: отслеживание выносок отметок недоступно — {ex.Message}");
        }
        try
        {
            Drawing.LabelGrips.Start();
        }
        catch (Exception ex)
        {
            ed?.WriteMessage($"\nКартограмма: особая ручка отметок недоступна — {ex.Message}");
        }

        if (IsConsole())
            return;
        try
        {
            RegisterRibbon();
        }
        catch (Exception ex)
        {
            ed?.WriteMessage($"\nPrilaRel: кнопки на ленте недоступны — {ex.Message}");
        }
    }

    /// <summary>
    /// Keeping the ribbon call in its own non-inlined method keeps the ribbon types out of
    /// Initialize's compilation, so a failure to load them surfaces as an exception inside the try
    /// above.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RegisterRibbon() => UI.ObbetoRibbon.Register();

    /// <summary>Консольный AutoCAD (accoreconsole): ленты нет.</summary>
    private static bool IsConsole()
    {
        try
        {
            // If the process name cannot be read, the host is treated as full AutoCAD with a
            // ribbon.
            return System.Diagnostics.Process.GetCurrentProcess().ProcessName
                .StartsWith("accoreconsole", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public void Terminate()
    {
    }
}
