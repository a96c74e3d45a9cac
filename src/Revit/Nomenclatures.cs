/*
 * Registers ten shared text parameters on a Revit document, writes per-element values into them,
 * and builds up to three assembly schedules: a parts list, a pipe cut list and a weld list.
 * Parametres runs first, because its name-to-parameter dictionary feeds Creer, and the Ecrire
 * helpers look up GUIDs in Definitions by position, so values land in those same parameters. Creer
 * reuses schedules found by id or by name, empties each definition and rebuilds fixed columns.
 * When a template name is resolved, RecopierChamps replaces those columns with the template's, and
 * the template is then reapplied. Errors are added to the alertes list instead of being thrown,
 * one schedule at a time, and Renvois builds an element-id to "Voir …" lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace IsoTuyauterie.Revit;

/// <summary>
/// Paramètres partagés et nomenclatures d'un assemblage :
/// - « Nomenclature » : repère, désignation, Ø, spécification, qté, longueur ;
/// - « Débit des tubes » : repère de débit, Ø, longueur, regroupés par Ø ;
/// - « Soudures » : repère de soudure, Ø, pièces soudées.
/// </summary>
internal static class Nomenclatures
{
    /// <summary>(nom, GUID) des paramètres — GUID fixes : liaison stable.</summary>
    private static readonly (string Nom, Guid Guid)[] Definitions =
    {
        ("Repère ISO", new Guid("2f1c5a70-7b2e-4c2a-9d11-0a5e6d8e2101")),
        ("Repère débit ISO", new Guid("6d5090b4-1f62-4050-9155-4e92a1c26545")),
        ("DN ISO", new Guid("4b3e7c92-9d40-4e4c-9f33-2c708fa04323")),
        ("Désignation ISO", new Guid("3a2d6b81-8c3f-4d3b-9e22-1b6f7e9f3212")),
        ("Spécification ISO", new Guid("5c4f8da3-0e51-4f5d-9044-3d8190b15434")),
        ("Sch ISO", new Guid("b2a5c109-64b7-45a5-96aa-93e7f8817a9a")),
        ("Série ISO", new Guid("7e61a1c5-2073-4161-9266-5fa3b2d37656")),
        ("Tri ISO", new Guid("8f729ed6-3184-4272-9377-60b4c3e48767")),
        ("Soudure ISO", new Guid("9083afe7-4295-4383-9488-71c5d4f59878")),
        ("Pièces soudées ISO", new Guid("a194b0f8-53a6-4494-9599-82d6e5706989")),
    };

    /// <summary>Catégories où le paramètre d'isométrie doit exister.</summary>
    private static readonly BuiltInCategory[] Categories =
    {
        BuiltInCategory.OST_PipeCurves,
        BuiltInCategory.OST_GenericModel,
        BuiltInCategory.OST_PipeFitting,
        BuiltInCategory.OST_PipeAccessory,
        BuiltInCategory.OST_FabricationPipework,
    };

    /// <summary>
    /// Nom → paramètre partagé. Crée ceux qui manquent et les rattache aux
    /// catégories du projet, au moyen d'un fichier de paramètres partagés
    /// temporaire ; le fichier de l'utilisateur est rétabli ensuite.
    /// </summary>
    public static Dictionary<string, SharedParameterElement> Parametres(Document doc)
    {
        // Only definitions whose GUID is not yet in the document are created; when all ten already
        // exist, the shared parameter file is never switched.
        var manquants = Definitions
            .Where(d => SharedParameterElement.Lookup(doc, d.Guid) == null)
            .ToList();
        if (manquants.Count > 0)
        {
            var app = doc.Application;
            // The user's current shared parameter file path is kept so the finally block can
            // restore it; it may be null, hence the `?? ""` there.
            var ancien = app.SharedParametersFilename;
            var chemin = Path.Combine(Path.GetTempPath(), "IsoTuyauterie_parametres.txt");
            // Writing empty text truncates any earlier temporary file, so OpenSharedParameterFile
            // opens an empty file and the group lookup normally ends in Create.
            File.WriteAllText(chemin, "");
            try
            {
                app.SharedParametersFilename = chemin;
                var fichier = app.OpenSharedParameterFile()!;
                var groupe = fichier.Groups["IsoTuyauterie"] ?? fichier.Groups.Create("IsoTuyauterie");
                // One category set is built and shared by every new binding; a category missing
                // from the document (null) or refusing bound parameters is left out.
                var catSet = app.Create.NewCategorySet();
                foreach (var bic in Categories)
                {
                    var cat = doc.Settings.Categories[bic];
                    if (cat is { AllowsBoundParameters: true })
                        catSet.Insert(cat);
                }

                foreach (var (nom, guid) in manquants)
                {
                    // The definition is created with the fixed GUID from Definitions, so that
                    // SharedParameterElement.Lookup finds it after binding and later runs do not
                    // recreate it.
                    var def = groupe.Definitions[nom]
                              ?? groupe.Definitions.Create(new ExternalDefinitionCreationOptions(nom, SpecTypeId.String.Text)
                              {
                                  GUID = guid,
                                  Description = "Écrit par le plugin Isométriques (nomenclatures d'iso).",
                              });
                    // Each parameter is bound as an instance parameter, so every element of those
                    // categories carries its own value; the result of Insert is not checked.
                    doc.ParameterBindings.Insert(def, app.Create.NewInstanceBinding(catSet));
                }
            }
            finally
            {
                // The user's file is restored even when creation threw; errors from restoring are
                // swallowed, so an exception from the try block still propagates.
                try { app.SharedParametersFilename = ancien ?? ""; } catch { }
            }
        }

        // Keyed by display name; a definition that still cannot be found is simply absent, and
        // Creer's local Champ then yields InvalidElementId for it.
        var res = new Dictionary<string, SharedParameterElement>();
        foreach (var (nom, guid) in Definitions)
        {
            var p = SharedParameterElement.Lookup(doc, guid);
            if (p != null) res[nom] = p;
        }

        // Paramètres déjà liés : les catégories manquantes sont ajoutées à
        // leur liaison.
        foreach (var p in res.Values)
        {
            // This second pass widens bindings made earlier, for example from a run where fewer
            // categories allowed binding; a failure on one parameter is ignored and the loop goes
            // on.
            try
            {
                if (p.GetDefinition() is not InternalDefinition def) continue;
                // Only instance bindings are widened; a type binding or a missing binding is left
                // as it is.
                if (doc.ParameterBindings[def] is not InstanceBinding liaison) continue;
                var ajoutees = false;
                foreach (var bic in Categories)
                {
                    var cat = doc.Settings.Categories[bic];
                    if (cat is not { AllowsBoundParameters: true }) continue;
                    if (liaison.Categories.Contains(cat)) continue;
                    liaison.Categories.Insert(cat);
                    ajoutees = true;
                }
                // ReInsert is called only when at least one category was added, so unchanged
                // bindings are not rewritten.
                if (ajoutees)
                    doc.ParameterBindings.ReInsert(def, liaison);
            }
            catch { }
        }
        return res;
    }

    /// <summary>
    /// Écrit les fiches sur les pièces de l'assemblage (les ajouts d'iso sont
    /// exclus : pas des points de l'isométrie).
    /// </summary>
    public static void EcrireFiches(Document doc, AssemblyInstance asm, Dictionary<long, Coeur.Fiche> fiches)
    {
        // Each member except iso additions gets all eight fields written; an element with no entry
        // in fiches gets empty strings, which clears values left by an earlier run.
        foreach (var id in asm.GetMemberIds())
        {
            var e = doc.GetElement(id);
            if (e == null || FamillesIso.EstAjoutIso(e)) continue;
            fiches.TryGetValue(Compat.Id(id), out var f);
            // The second argument is the index into Definitions: 0 Repère ISO, 1 Repère débit ISO,
            // 2 DN ISO, … 7 Tri ISO.
            Ecrire(e, 0, f?.Repere);
            Ecrire(e, 1, f?.RepereDebit);
            Ecrire(e, 2, f?.DN);
            Ecrire(e, 3, f?.Designation);
            Ecrire(e, 4, f?.Specification);
            Ecrire(e, 5, f?.Schedule);
            Ecrire(e, 6, f?.Serie);
            Ecrire(e, 7, f?.Tri);
        }
    }

    /// <summary>
    /// Écrit un repère de soudure sur une soudure. Le Ø de la nomenclature
    /// des soudures trie par taille comme les pièces.
    /// </summary>
    public static void EcrireSoudure(Element e, string repere, string dn, string pieces, string? tri)
    {
        // A weld gets indices 8 and 9 plus the shared DN (2) and Tri (7) slots, so the weld
        // schedule can group and sort by the same keys as the parts.
        Ecrire(e, 8, repere);
        Ecrire(e, 2, dn);
        Ecrire(e, 9, pieces);
        Ecrire(e, 7, tri);
    }

    /// <summary>
    /// The parameter is found by GUID; nothing happens when the element lacks it (category not
    /// bound) or when it is read-only, and null is written as an empty string.
    /// </summary>
    private static void Ecrire(Element e, int i, string? v)
    {
        var p = e.get_Parameter(Definitions[i].Guid);
        if (p is { IsReadOnly: false }) p.Set(v ?? "");
    }

    /// <summary>
    /// Gabarits de nomenclature du projet, par ordre alphabétique.
    /// </summary>
    public static List<ViewSchedule> Gabarits(Document doc)
    {
        // Only view templates are returned, ordered by name; AppliquerGabarit and RecopierChamps
        // both resolve names against this list.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSchedule))
            .Cast<ViewSchedule>()
            .Where(v => v.IsTemplate)
            .OrderBy(v => v.Name)
            .ToList();
    }

    /// <summary>
    /// Applique le gabarit désigné par son nom. Chaîne vide : aucun gabarit.
    /// </summary>
    private static void AppliquerGabarit(Document doc, ViewSchedule s, string nom, List<string> alertes)
    {
        try
        {
            // A blank name means no template; any template still set is removed, and the
            // assignment is skipped when none is set.
            if (string.IsNullOrWhiteSpace(nom))
            {
                if (s.ViewTemplateId != ElementId.InvalidElementId) s.ViewTemplateId = ElementId.InvalidElementId;
                return;
            }
            // The name must match exactly; the first template found by that name is used.
            var t = Gabarits(doc).FirstOrDefault(v => v.Name == nom);
            if (t == null)
            {
                alertes.Add($"Gabarit de nomenclature « {nom} » introuvable dans ce projet.");
                return;
            }
            // An incompatible template is reported and not applied, so the schedule stays without
            // a template, because Detacher already cleared it.
            if (s.IsValidViewTemplate(t.Id)) s.ViewTemplateId = t.Id;
            else alertes.Add($"Gabarit « {nom} » incompatible avec « {s.Name} ».");
        }
        catch (Exception ex) { alertes.Add($"Gabarit « {nom} » non appliqué à « {s.Name} » : {ex.Message}"); }
    }

    /// <summary>Crée (ou reconstruit) nomenclatures et débit des tubes. Renvoie les vues.</summary>
    public static List<ElementId> Creer(
        Document doc, AssemblyInstance asm, Dictionary<string, SharedParameterElement> p,
        List<ElementId>? existantes, List<string> alertes, Coeur.Reglages? r = null, bool soudures = false)
    {
        // Stored ids that no longer resolve, or that are not schedules, are dropped; a null list
        // starts empty.
        var existants = existantes?.Select(doc.GetElement)
            .OfType<ViewSchedule>().ToList() ?? new List<ViewSchedule>();

        // Les vues sont aussi retrouvées par leur nom, pour ne pas les dupliquer.
        if (existants.Count < 2)
        {
            // The name fallback runs only when fewer than two schedules were resolved; GroupBy on
            // Id drops a view found both by id and by name, and the weld schedule is looked up
            // separately below.
            var noms = new[] { asm.AssemblyTypeName + " - Nomenclature", asm.AssemblyTypeName + " - Débit des tubes" };
            existants = existants.Concat(new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>().Where(v => noms.Contains(v.Name)))
                .GroupBy(v => v.Id).Select(g => g.First()).ToList();
        }

        // Roles come from the view names: any name containing "Débit" is the cut list, and any
        // other name not ending in " - Soudures" is the parts list.
        var nomenclature = existants.FirstOrDefault(v => !v.Name.Contains("Débit") && !v.Name.EndsWith(" - Soudures"));
        var debit = existants.FirstOrDefault(v => v.Name.Contains("Débit"));
        // The weld schedule is taken first from the stored ids, then by its exact default name.
        var soud = existantes?.Select(doc.GetElement).OfType<ViewSchedule>().FirstOrDefault(v => v.Name.EndsWith(" - Soudures"))
                  ?? new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                      .FirstOrDefault(v => v.Name == asm.AssemblyTypeName + " - Soudures");

        string asmName = asm.AssemblyTypeName;
        var creees = new List<ElementId>();

        // Returns the bound parameter's id, or InvalidElementId when Parametres could not provide
        // it.
        ElementId Champ(string nom)
            => p.TryGetValue(nom, out var prm) ? prm.Id : ElementId.InvalidElementId;

        // Champs choisis par paramètre partagé, jamais par libellé.

        // ---- 1. Nomenclature des tubes : repère, désignation, Ø, longueur ----
        try
        {
            if (nomenclature == null)
            {
                // A new parts list gets a unique name from NomLibre, so it never collides with an
                // unrelated view of the same name.
                nomenclature = AssemblyViewUtils.CreatePartList(doc, asm.Id);
                nomenclature.Name = NomLibre(doc, asmName + " - Nomenclature");
            }
            // The template comes from the settings or, failing that, from the one applied before;
            // it is detached now and reapplied at the end.
            var gabNom = Detacher(doc, nomenclature, r?.GabaritNomenclature);
            var def = nomenclature.Definition;
            // The definition is emptied so that a rerun rebuilds the columns instead of adding
            // duplicates.
            Vider(def);

            // Le repère d'abord.
            var fRepere = Ajouter(def, f => f.ParameterId == Champ("Repère ISO"), "Rep.");
            var fDesignation = Ajouter(def, f => f.ParameterId == Champ("Désignation ISO"), "Désignation");
            var fDN = Ajouter(def, f => f.ParameterId == Champ("DN ISO"), "Ø");
            var fSpec = Ajouter(def, f => f.ParameterId == Champ("Spécification ISO"), "Spécification");
            Ajouter(def, f => f.ParameterId == Champ("Sch ISO"), "Sch.");
            Ajouter(def, f => f.ParameterId == Champ("Série ISO"), "Série");
            // With IsItemized false below, identical rows merge, and this count column gives their
            // quantity.
            Ajouter(def, f => f.FieldType == ScheduleFieldType.Count, "Qté");

            // Length is the built-in curve length, so it only has a value for curve elements such
            // as pipes.
            var fLong = Ajouter(def, f => f.ParameterId == new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH), "Longueur");

            // Tri : colonne cachée, utilisée pour le tri.
            var fTri = Ajouter(def, f => f.ParameterId == Champ("Tri ISO"), "Tri");
            if (fTri != null) fTri.IsHidden = true;

            // Longueur totalisée.
            if (fLong != null)
            {
                // Setting totals can throw on a field that does not support them; the column is
                // then kept without totals.
                try { fLong.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
            }

            // Seules les pièces désignées figurent ; regroupement par Ø.
            if (fDesignation != null)
                def.AddFilter(new ScheduleFilter(fDesignation.FieldId, ScheduleFilterType.HasValue));
            // Ø is the first grouping level, with a header and a blank line between sizes.
            if (fDN != null)
                def.AddSortGroupField(new ScheduleSortGroupField(fDN.FieldId) { ShowHeader = true, ShowBlankLine = true });
            // Nulls are removed before Take, so at most four sort levels are added in all. With
            // every field present this gives Ø, Tri, Désignation, Repère; without Ø, Spécification
            // becomes the fourth level.
            foreach (var f in new[] { fTri, fDesignation, fRepere, fSpec }
                         .Where(x => x != null).Take(fDN != null ? 3 : 4))
                def.AddSortGroupField(new ScheduleSortGroupField(f!.FieldId));

            // Non-itemized rows merge parts that share all column values, which is what makes the
            // Qté count meaningful.
            def.IsItemized = false;

            // When a template's columns replace the built ones, a HasValue filter on the
            // designation is kept so members without a designation stay out.
            if (RecopierChamps(doc, gabNom, def, alertes))
            {
                // Le filtre sur la désignation est conservé, par son paramètre.
                var fD = Nomenclatures.Champ(def, Champ("Désignation ISO"));
                // If the template has no designation column, a hidden one is added just to carry
                // the filter.
                if (fD == null)
                {
                    fD = Ajouter(def, f => f.ParameterId == Champ("Désignation ISO"), "Désignation");
                    if (fD != null) fD.IsHidden = true;
                }
                // The filter is added only if none already targets that field, so a filter copied
                // from the template is not doubled.
                if (fD != null && !Enumerable.Range(0, def.GetFilterCount()).Any(i => def.GetFilter(i).FieldId == fD.FieldId))
                    def.AddFilter(new ScheduleFilter(fD.FieldId, ScheduleFilterType.HasValue));
            }
            // The template is reapplied after the definition is final; the id is recorded only if
            // every step before it succeeded.
            AppliquerGabarit(doc, nomenclature, gabNom, alertes);
            creees.Add(nomenclature.Id);
        }
        catch (Exception ex) { alertes.Add("Nomenclature non créée : " + ex.Message); }

        // ---- 2. Débit des tubes, regroupé par Ø : repère → longueur ----
        // Nomenclature de la seule catégorie des canalisations.
        try
        {
            if (debit == null)
            {
                // A single-category schedule on pipe curves, so fittings and accessories never
                // appear in the cut list.
                debit = AssemblyViewUtils.CreateSingleCategorySchedule(doc, asm.Id, new ElementId(BuiltInCategory.OST_PipeCurves));
                debit.Name = NomLibre(doc, asmName + " - Débit des tubes");
            }
            var gabNom = Detacher(doc, debit, r?.GabaritDebit);
            var def = debit.Definition;
            Vider(def);

            var fRep = Ajouter(def, f => f.ParameterId == Champ("Repère débit ISO"), "Rep.");
            var fDN = Ajouter(def, f => f.ParameterId == Champ("DN ISO"), "Ø");
            var fLong = Ajouter(def, f => f.ParameterId == new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH), "Longueur");
            Ajouter(def, f => f.ParameterId == Champ("Spécification ISO"), "Spécification");
            Ajouter(def, f => f.ParameterId == Champ("Sch ISO"), "Sch.");
            Ajouter(def, f => f.ParameterId == Champ("Série ISO"), "Série");

            // Only pipes with a cut mark are listed.
            if (fRep != null) def.AddFilter(new ScheduleFilter(fRep.FieldId, ScheduleFilterType.HasValue));
            // Ø groups show a titled footer, so the Totals length below gives a subtotal for each
            // size.
            if (fDN != null) def.AddSortGroupField(new ScheduleSortGroupField(fDN.FieldId) { ShowFooter = true, ShowFooterTitle = true });
            if (fRep != null) def.AddSortGroupField(new ScheduleSortGroupField(fRep.FieldId));
            if (fLong != null)
            {
                try { fLong.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
            }

            // Itemized: one row per pipe, with a grand total of all lengths at the end.
            def.IsItemized = true;
            def.ShowGrandTotal = true;
            def.ShowGrandTotalTitle = true;

            // GarderFiltre makes sure the cut-mark filter survives a template that lacks that
            // column or filter.
            if (RecopierChamps(doc, gabNom, def, alertes))
            {
                // Le filtre sur le repère de débit est conservé.
                GarderFiltre(def, Champ("Repère débit ISO"), "Rep.");
            }
            AppliquerGabarit(doc, debit, gabNom, alertes);
            creees.Add(debit.Id);
        }
        catch (Exception ex) { alertes.Add("Débit des tubes non créé : " + ex.Message); }

        // ---- 3. Nomenclature des soudures : repère, Ø, pièces soudées ----
        if (soudures) try
        {
            if (soud == null)
            {
                // Welds are scheduled as generic models; the HasValue filter on the weld mark
                // keeps other generic models out.
                soud = AssemblyViewUtils.CreateSingleCategorySchedule(doc, asm.Id, new ElementId(BuiltInCategory.OST_GenericModel));
                soud.Name = NomLibre(doc, asmName + " - Soudures");
            }
            var gabNom = Detacher(doc, soud, r?.GabaritSoudures);
            var def = soud.Definition;
            Vider(def);

            var fSoudure = Ajouter(def, f => f.ParameterId == Champ("Soudure ISO"), "Soudure"); // repère de soudure
            Ajouter(def, f => f.ParameterId == Champ("DN ISO"), "Ø");
            Ajouter(def, f => f.ParameterId == Champ("Pièces soudées ISO"), "Pièces soudées");
            var fTri = Ajouter(def, f => f.ParameterId == Champ("Tri ISO"), "Tri");
            if (fTri != null)
            {
                fTri.IsHidden = true;
                // The hidden Tri column is the only sort level, the same key that EcrireSoudure
                // writes.
                def.AddSortGroupField(new ScheduleSortGroupField(fTri.FieldId));
            }

            if (fSoudure != null)
                def.AddFilter(new ScheduleFilter(fSoudure.FieldId, ScheduleFilterType.HasValue));

            def.IsItemized = true;
            def.ShowGrandTotal = true;
            def.ShowGrandTotalTitle = true;
            // The count in the grand total gives the number of welds listed.
            def.ShowGrandTotalCount = true;

            if (RecopierChamps(doc, gabNom, def, alertes))
                GarderFiltre(def, Champ("Soudure ISO"), "Soudure");
            AppliquerGabarit(doc, soud, gabNom, alertes);

            creees.Add(soud.Id);
        }
        catch (Exception ex) { alertes.Add("Nomenclature des soudures non créée : " + ex.Message); }

        // Ids come back in the order parts list, cut list, welds; a section that threw is missing
        // from the list.
        return creees;
    }

    /// <summary>
    /// Recopie dans la définition les colonnes, tris, filtres et totaux du
    /// gabarit nommé. Une colonne du gabarit est reprise quand la nomenclature
    /// offre un champ de même type et de même paramètre ; les autres sont
    /// signalées. Renvoie vrai si la recopie a eu lieu.
    /// </summary>
    private static bool RecopierChamps(Document doc, string nomGabarit, ScheduleDefinition def, List<string> alertes)
    {
        // A blank name, an unknown template or a template with no fields returns false and leaves
        // the columns Creer built untouched.
        if (string.IsNullOrWhiteSpace(nomGabarit)) return false;
        var gabarit = Gabarits(doc).FirstOrDefault(v => v.Name == nomGabarit);
        var modele = gabarit?.Definition;
        if (modele == null || modele.GetFieldCount() == 0) return false;
        try
        {
            // The definition is cleared only after the template has been found and has fields.
            Vider(def);
            var choix = def.GetSchedulableFields();
            var correspondances = new Dictionary<ScheduleFieldId, ScheduleFieldId>();
            var oubliees = new List<string>();
            foreach (var x in modele.GetFieldOrder())
            {
                var modF = modele.GetField(x);
                // Template columns are matched by field type and parameter id, never by heading;
                // unmatched headings are collected for one alert.
                var equivalent = choix.FirstOrDefault(c => c.FieldType == modF.FieldType && c.ParameterId == modF.ParameterId);

                if (equivalent == null) { oubliees.Add(modF.ColumnHeading); continue; }
                var fM = def.AddField(equivalent);
                fM.ColumnHeading = modF.ColumnHeading;
                fM.IsHidden = modF.IsHidden;
                try { fM.DisplayType = modF.DisplayType; } catch { }
                // Maps template field ids to new field ids so that sorts and filters can be
                // pointed at the copied columns.
                correspondances[x] = fM.FieldId;
            }
            // At most four template sort levels are read; a level on an unmatched column is
            // skipped, so the next one moves up. A template sorted on A (unmatched) then B gives B
            // as the first level.
            for (var i = 0; i < modele.GetSortGroupFieldCount() && i < 4; i++)
            {
                var t = modele.GetSortGroupField(i);
                if (!correspondances.TryGetValue(t.FieldId, out var cible)) continue;
                def.AddSortGroupField(new ScheduleSortGroupField(cible, t.SortOrder)
                {
                    ShowHeader = t.ShowHeader,
                    ShowFooter = t.ShowFooter,
                    ShowFooterTitle = t.ShowFooterTitle,
                    ShowFooterCount = t.ShowFooterCount,
                    ShowBlankLine = t.ShowBlankLine,
                });
            }
            for (var i = 0; i < modele.GetFilterCount(); i++)
            {
                var f = modele.GetFilter(i);
                if (!correspondances.TryGetValue(f.FieldId, out var cible)) continue;
                try
                {
                    ScheduleFilter filtreM;
                    // The filter keeps the template's value type; the last branch covers filters
                    // without a value, such as HasValue.
                    if (f.IsStringValue) filtreM = new ScheduleFilter(cible, f.FilterType, f.GetStringValue());
                    else if (f.IsDoubleValue) filtreM = new ScheduleFilter(cible, f.FilterType, f.GetDoubleValue());
                    else if (f.IsIntegerValue) filtreM = new ScheduleFilter(cible, f.FilterType, f.GetIntegerValue());
                    else if (f.IsElementIdValue) filtreM = new ScheduleFilter(cible, f.FilterType, f.GetElementIdValue());
                    else filtreM = new ScheduleFilter(cible, f.FilterType);
                    def.AddFilter(filtreM);
                }
                catch (Exception ex)
                {
                    // A filter that cannot be recreated is reported under its template heading,
                    // and the other filters are still copied.
                    alertes.Add($"Gabarit « {nomGabarit} » : filtre sur « {modele.GetField(f.FieldId).ColumnHeading} » non recopié : {ex.Message}");
                }
            }
            // Itemizing and grand totals follow the template; a grand-total setting that throws is
            // ignored.
            def.IsItemized = modele.IsItemized;
            try
            {
                def.ShowGrandTotal = modele.ShowGrandTotal;
                def.ShowGrandTotalTitle = modele.ShowGrandTotalTitle;
                def.ShowGrandTotalCount = modele.ShowGrandTotalCount;
            }
            catch { }
            if (oubliees.Count > 0)
                alertes.Add($"Gabarit « {nomGabarit} » : colonne(s) sans équivalent dans cette nomenclature : {string.Join(", ", oubliees)}.");
            // True even when some columns or filters were dropped, since these were already
            // reported as alerts.
            return true;
        }
        catch (Exception ex)
        {
            alertes.Add($"Colonnes du gabarit « {nomGabarit} » non recopiées : {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Détache la nomenclature de son gabarit de vue et renvoie le nom du
    /// gabarit à appliquer : celui des réglages, sinon celui qui était appliqué.
    /// </summary>
    private static string Detacher(Document doc, ViewSchedule s, string choix)
    {
        // The settings choice wins. With a blank choice and "Iso A" applied, "Iso A" is returned;
        // either way the schedule leaves here with no template.
        var gab = choix;
        if (s.ViewTemplateId != ElementId.InvalidElementId)
        {
            if (string.IsNullOrWhiteSpace(gab))
                gab = (doc.GetElement(s.ViewTemplateId) as View)?.Name ?? "";
            try { s.ViewTemplateId = ElementId.InvalidElementId; } catch { }
        }
        return gab ?? "";
    }

    /// <summary>
    /// S'assure qu'une colonne porte le paramètre (créée et masquée au besoin)
    /// et qu'un filtre n'y garde que les lignes qui ont une valeur.
    /// </summary>
    private static void GarderFiltre(ScheduleDefinition def, ElementId parametre, string titre)
    {
        // Uses the definition-based Champ overload, which searches the columns already present.
        var champ = Champ(def, parametre);
        if (champ == null)
        {
            champ = Ajouter(def, f => f.ParameterId == parametre, titre);
            // When the parameter is not schedulable here, no column and no filter are added.
            if (champ == null) return;
            champ.IsHidden = true;
        }
        if (!Enumerable.Range(0, def.GetFilterCount()).Any(i => def.GetFilter(i).FieldId == champ.FieldId))
            def.AddFilter(new ScheduleFilter(champ.FieldId, ScheduleFilterType.HasValue));
    }

    /// <summary>
    /// Returns the first column carrying that parameter id, or null.
    /// </summary>
    private static ScheduleField? Champ(ScheduleDefinition def, ElementId parametre)
    {
        for (var i = 0; i < def.GetFieldCount(); i++)
            if (def.GetField(i).ParameterId == parametre) return def.GetField(i);
        return null;
    }

    /// <summary>
    /// Vide la définition : tris, puis filtres, puis champs.
    /// </summary>
    private static void Vider(ScheduleDefinition def)
    {
        while (def.GetSortGroupFieldCount() > 0) def.RemoveSortGroupField(0);
        while (def.GetFilterCount() > 0) def.RemoveFilter(0);
        while (def.GetFieldCount() > 0) def.RemoveField(0);
    }

    /// <summary>
    /// Takes the first schedulable field matching choix; null lets callers skip the optional steps
    /// for that column, and the heading is changed only when titre is given.
    /// </summary>
    private static ScheduleField? Ajouter(ScheduleDefinition def, Func<SchedulableField, bool> choix, string? titre = null)
    {
        var f = def.GetSchedulableFields().FirstOrDefault(choix);
        if (f == null) return null;
        var champ = def.AddField(f);
        if (titre != null) champ.ColumnHeading = titre;
        return champ;
    }

    /// <summary>
    /// Names are checked against every view, not only schedules. If "A - Soudures" is taken, "A -
    /// Soudures (2)" is tried, then "(3)", and so on; the loop ends because the set is finite.
    /// </summary>
    internal static string NomLibre(Document doc, string nom)
    {
        var existants = new HashSet<string>(
            new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name));
        if (!existants.Contains(nom)) return nom;
        for (var i = 2; ; i++)
            if (!existants.Contains($"{nom} ({i})")) return $"{nom} ({i})";
    }

    /// <summary>Renvoi « Voir … » vers la feuille de l'isométrie de l'assemblage d'un élément.</summary>
    public static Func<long, string?> Renvois(Document doc) => id =>
    {
        // Each call resolves the element; null is returned when it is missing, not in an assembly,
        // or its assembly cannot be resolved.
        var e = doc.GetElement(Compat.IdDe(id));
        if (e == null || e.AssemblyInstanceId == ElementId.InvalidElementId) return null;
        if (doc.GetElement(e.AssemblyInstanceId) is not AssemblyInstance asm)
            return null;
        // Picks the first iso view whose stored record, read through Stockage.Lire, points at this
        // assembly.
        var vue = Stockage.VuesIso(doc).FirstOrDefault(v => Stockage.Lire(v).Assemblage == asm.Id);
        // With no such view, the reference falls back to the assembly type name.
        if (vue == null) return "Voir assemblage " + asm.AssemblyTypeName;
        var vp = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
            .FirstOrDefault(x => x.ViewId == vue.Id);
        // A view with no viewport on a sheet is referred to by its own name; otherwise the result
        // reads "Voir <sheet number> (<view name>)".
        if (doc.GetElement(vp?.SheetId ?? ElementId.InvalidElementId) is not ViewSheet sheet)
            return "Voir " + vue.Name;
        return $"Voir {sheet.SheetNumber} ({vue.Name})";
    };
}
