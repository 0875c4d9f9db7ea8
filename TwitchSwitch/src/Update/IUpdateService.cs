using AutoUpdaterDotNET;
using System.Text.Json;
using System.Windows;
using Twitch_Switch;

namespace Twitch_Switch.Update;

public interface IUpdateService
{
    /// <summary>
    /// Call Configure before either check so the updater is set up.
    /// </summary>
    void Configure();
    void CheckSilent();  // al arrancar
    void CheckInteractive(); // desde un botón "Buscar actualizaciones"
}
