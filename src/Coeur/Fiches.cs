using System.Globalization;

namespace IsoTuyauterie.Coeur;

/// <summary>Ce que l'iso écrit sur une pièce de l'assemblage, pour les nomenclatures Revit.</summary>
public class Fiche
{
    /// <summary>Repère de nomenclature (pièces).</summary>
    public string Repere = "";
    /// <summary>Repère de débit (tubes).</summary>
    public string RepereDebit = "";
    public string DN = "";
    public string Designation = "";
    /// <summary>Spécification : le matériau.</summary>
    public string Specification = "";
    public string Schedule = "";
    /// <summary>Série : l'épaisseur en mm, vide si inconnue.</summary>
    public string Serie = "";
    /// <summary>Clé de tri : un tri alphabétique suit l'ordre des repères de l'iso.</summary>
    public string Tri = "";
}

/// <summary>Fiches des pièces numérotées par un dessin.</summary>
public static class Fiches
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Une fiche par pièce numérotée : repère de nomenclature pour les pièces, repère de débit
    /// pour les tubes ; le reste vient du composant. Clé : l'id du composant.
    /// </summary>
    public static Dictionary<long, Fiche> Calculer(Analyse analyse, Dessin dessin)
    {
        var composants = new Dictionary<long, Composant>();
        foreach (Composant c in analyse.Reseau.Composants) composants[c.Id] = c;
        var fiches = new Dictionary<long, Fiche>();

        Fiche? Pour(long id)
        {
            if (fiches.TryGetValue(id, out Fiche? f)) return f;
            if (!composants.TryGetValue(id, out Composant? c)) return null;
            double d = c.DiametreNominal > 0 ? c.DiametreNominal
                     : c.Connecteurs.Count > 0 ? c.Connecteurs[0].Diametre : 0;
            return fiches[id] = new Fiche
            {
                DN = string.Format(Fr, analyse.Reglages.FormatDN, Math.Round(d)),
                Designation = c.Designation,
                Specification = c.Materiau ?? "",
                Schedule = c.Schedule ?? "",
                Serie = c.Epaisseur > 0 ? c.Epaisseur.ToString("0.##", Fr) + " mm" : "",
            };
        }

        foreach (LigneNomenclature l in dessin.Nomenclature)
            foreach (long id in l.Ids)
                if (Pour(id) is Fiche f)
                {
                    f.Repere = l.RepereTexte ?? l.Repere.ToString();
                    f.Designation = l.Designation;
                    f.Tri = l.Repere.ToString("0000") + f.Tri;
                }
        // Les repères de débit sont déjà complétés de zéros : « T01 » < « T10 ».
        foreach (LigneDebit l in dessin.Debit)
            if (Pour(l.Id) is Fiche f)
            {
                f.RepereDebit = l.Repere;
                f.Tri += l.Repere;
            }
        return fiches;
    }
}
