/*
 * Stores, on each isometric 3D view, the assembly id, a signature string and the id lists named
 * Annotations and Nomenclatures in a Revit extensible-storage entity under a fixed schema GUID.
 * Lire and Effacer only look the schema up, while Ecrire creates it on first use, so Lire returns
 * null in a document where nothing was ever written.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace IsoTuyauterie.Revit;

/// <summary>Données enregistrées sur une vue isométrique (ExtensibleStorage).</summary>
internal class DonneesIso
{
    public ElementId Assemblage = ElementId.InvalidElementId;
    public string Signature = "";
    public List<ElementId> Annotations = new();
    public List<ElementId> Nomenclatures = new();
}

/// <summary>Lit / écrit les données d'assemblage sur les vues. Le schéma est figé : ne jamais le modifier une fois publié.</summary>
internal static class Stockage
{
    private static readonly Guid IdSchema = new("C3A1D7E2-4B6F-4E8A-9D21-5F0B7A3C9E14");

    private static Schema Schema()
    {
        // Reuses the schema when already registered; the field names added here must match the
        // strings used in Lire and Ecrire.
        Schema s = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(IdSchema);
        if (s != null) return s;
        SchemaBuilder b = new(IdSchema);
        b.SetSchemaName("IsoTuyauterie");
        b.SetReadAccessLevel(AccessLevel.Public);
        b.SetWriteAccessLevel(AccessLevel.Public);
        b.AddSimpleField("Assemblage", typeof(ElementId));
        b.AddSimpleField("Signature", typeof(string));
        b.AddArrayField("Annotations", typeof(ElementId));
        b.AddArrayField("Nomenclatures", typeof(ElementId));
        return b.Finish();
    }

    public static DonneesIso? Lire(View v)
    {
        if (v == null) return null;
        Schema? s = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(IdSchema);
        if (s == null) return null;
        Entity e = v.GetEntity(s);
        // A view without this entity returns null, which VuesIso relies on to pick out isometric
        // views.
        if (e == null || !e.IsValid()) return null;
        return new DonneesIso
        {
            Assemblage = e.Get<ElementId>("Assemblage"),
            Signature = e.Get<string>("Signature") ?? "",
            Annotations = e.Get<IList<ElementId>>("Annotations")?.ToList() ?? new(),
            Nomenclatures = e.Get<IList<ElementId>>("Nomenclatures")?.ToList() ?? new()
        };
    }

    public static void Ecrire(View v, DonneesIso d)
    {
        // Replaces any entity already on the view; being a document change, it needs an open
        // transaction.
        Entity e = new(Schema());
        e.Set("Assemblage", d.Assemblage);
        e.Set("Signature", d.Signature ?? "");
        e.Set("Annotations", (IList<ElementId>)d.Annotations);
        e.Set("Nomenclatures", (IList<ElementId>)d.Nomenclatures);
        v.SetEntity(e);
    }

    public static void Effacer(View v)
    {
        Schema? s = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(IdSchema);
        if (s != null)
            try { v.DeleteEntity(s); } catch { }
    }

    public static IEnumerable<View3D> VuesIso(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
            .Where(v => !v.IsTemplate && Lire(v) != null);
}
