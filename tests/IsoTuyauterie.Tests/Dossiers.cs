using System.Runtime.CompilerServices;

// Un seul fichier de réglages et un seul journal des dialogues pour tous les tests : pas de tests en parallèle.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IsoTuyauterie.Tests;

/// <summary>Chaque lancement des tests part d'un dossier de réglages neuf : aucun réglage ni
/// fichier de licence d'un lancement précédent ne change un résultat.</summary>
internal static class Dossiers
{
    /// <summary>
    /// Runs before any test reads Reglages, so every run gets its own empty settings folder and no
    /// leftover file from an earlier run.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialiser()
    {
        // Reglages.Dossier suit le dossier des données d'application ; sous Linux, XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("isotuyauterie-").FullName);
    }
}
