/*
 * Checks how Extraction.Lire reads a Revit assembly into a Reseau. It tests categories and part
 * types, type data in millimetres, connector positions and outward directions, and joints read
 * from both sides. It also checks which members are kept or left out. Modele.Assemblage builds the
 * sample assembly used here. K formats each connector as text, so whole connector lists can be
 * compared as strings.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using IsoTuyauterie.Coeur;
using IsoTuyauterie.Revit;
using Xunit;

namespace IsoTuyauterie.Tests;

/// <summary>La lecture d'un assemblage Revit en Reseau.</summary>
public class ExtractionTests
{
    // « indice:position>direction Ødiamètre », en mm arrondis.
    private static string K(Connecteur k)
    {
        // Rounds to whole millimetres; adding 0.0 turns a rounded −0 into +0, so "-0" never shows
        // in the text.
        string F(V3 v) => string.Join(",", new[] { v.X, v.Y, v.Z }.Select(x => (Math.Round(x) + 0.0).ToString(CultureInfo.InvariantCulture)));
        // The diameter uses "0.##" with invariant culture: 100 prints as "100" and 50 as "50".
        return $"{k.Index}:{F(k.Position)}>{F(k.Direction)} Ø{k.Diametre.ToString("0.##", CultureInfo.InvariantCulture)}";
    }

    [Fact]
    public void Chaque_membre_est_lu_une_fois_en_mm_avec_ses_joints_des_deux_cotes()
    {
        var doc = new Document("Usine");
        var asm = Modele.Assemblage(doc, out var m);
        var alertes = new List<string>();

        // Lire collects problems in alertes; this sample must produce none.
        var r = Extraction.Lire(doc, asm, alertes);

        Assert.Empty(alertes);
        Assert.Equal(("A1", "Usine"), (r.Nom, r.Projet));
        // Every member of the assembly is read exactly once, under its element id.
        Assert.Equal(asm.GetMemberIds().Select(Compat.Id).Order(), r.Composants.Select(c => c.Id).Order());
        var de = r.Composants.ToDictionary(c => c.Id);
        Composant C(Element e) => de[e.Id.Value];

        // Catégories et types de pièce : les mots que lit l'analyse.
        Assert.All(m.Tubes, t => Assert.Equal("Tube", C(t).Categorie));
        Assert.Equal(new[] { "Raccord Elbow", "Raccord Tee", "Raccord Transition", "Accessoire ValveNormal" },
            new[] { m.Coude, m.Te, m.Reduction, m.Vanne }.Select(e => C(e).Categorie + " " + C(e).TypePiece));
        Assert.Equal("Vanne à opercule : DN100", C(m.Vanne).Designation);
        var t5 = C(m.Tubes[4]);
        Assert.Equal(("Pipe Types", "Standard", "50 mmø", "Domestic Cold Water 1", "P235GH", "40"),
            (t5.Famille, t5.Type, t5.Taille, t5.Systeme, t5.Materiau, t5.Schedule));
        // Rounded to 6 places so unit conversion noise does not fail the comparison: DN 50 and a
        // wall of 3.91.
        Assert.Equal((50, 3.91), (Math.Round(t5.DiametreNominal, 6), Math.Round(t5.Epaisseur, 6)));

        // Positions, directions sortantes et diamètres en mm, d'un tube et des pièces.
        Assert.Equal(new[] { "0:1100,1800,0>0,-1,0 Ø50", "1:1100,2300,0>0,1,0 Ø50" }, t5.Connecteurs.Select(K));
        // Fitting connectors here start at index 1, unlike tube connectors, which start at 0.
        Assert.Equal(new[] { "1:1000,0,0>-1,0,0 Ø100", "2:1100,100,0>0,1,0 Ø100" }, C(m.Coude).Connecteurs.Select(K));
        Assert.Equal(new[] { "1:1100,1700,0>0,-1,0 Ø100", "2:1100,1800,0>0,1,0 Ø50" }, C(m.Reduction).Connecteurs.Select(K));

        // Chaque joint est lu des deux côtés, au même point.
        var joints = r.Composants.SelectMany(c => c.Connecteurs.Where(k => k.VersComposant is long v && de.ContainsKey(v))
            .Select(k => (c, k))).ToList();
        // There are 16 connector links inside the assembly, which is 8 joints each seen from both
        // sides.
        Assert.Equal(16, joints.Count);
        foreach (var (c, k) in joints)
            Assert.Contains(de[k.VersComposant!.Value].Connecteurs, x => x.Index == k.VersConnecteur
                && x.VersComposant == c.Id && x.VersConnecteur == k.Index && (x.Position - k.Position).Longueur < 1e-6);

        // Bouts libres : le départ de T1 et la fin de T5. La vanne donne sur le tube extérieur, par son connecteur 0.
        Assert.Equal(new[] { (C(m.Tubes[0]).Id, 0), (t5.Id, 1) },
            r.Composants.SelectMany(c => c.Connecteurs.Where(k => k.VersComposant == null).Select(k => (c.Id, k.Index))));
        // The valve's third connector links to the tube outside the assembly; that neighbour is
        // not a member, so the joint count above skips it.
        var sortie = C(m.Vanne).Connecteurs.Single(k => k.Index == 2);
        Assert.Equal((m.Exterieur.Id.Value, 0), (sortie.VersComposant!.Value, sortie.VersConnecteur!.Value));
    }

    [Fact]
    public void Un_membre_sans_connecteur_est_garde_et_les_ajouts_de_l_iso_laisses()
    {
        var doc = new Document();
        FamilyInstance Instance(string famille)
        {
            var s = FamilySymbol.Create(doc, famille, "Standard", BuiltInCategory.OST_GenericModel);
            s.Activate();
            // Places a generic-model instance at the origin from a newly activated family type.
            return doc.Create.NewFamilyInstance(Modele.P(0, 0), s, StructuralType.NonStructural);
        }
        var tube = Modele.Tube(doc, Modele.P(0, 0), Modele.P(500, 0), 100);
        var support = Instance("Support");
        // The assembly mixes a tube, a support family with no connectors, and the two families the
        // iso adds.
        var asm = AssemblyInstance.Create(doc, new[] { tube.Id, support.Id, Instance(FamillesIso.Axe).Id, Instance(FamillesIso.Id).Id },
            new ElementId(BuiltInCategory.OST_PipeCurves));

        var r = Extraction.Lire(doc, asm, new List<string>());

        // Only the tube and the support are read, in that order; the iso's axis and id instances
        // are left out.
        Assert.Equal(new[] { tube.Id.Value, support.Id.Value }, r.Composants.Select(c => c.Id));
        Assert.Equal("Accessoire", r.Composants[1].Categorie);
        // The support is kept as an accessory even though it has no connectors.
        Assert.Empty(r.Composants[1].Connecteurs);
    }
}
