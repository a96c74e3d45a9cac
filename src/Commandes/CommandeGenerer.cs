using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using IsoTuyauterie.Coeur;
using IsoTuyauterie.Revit;
using IsoTuyauterie.Ui;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace IsoTuyauterie
{
    /// <summary>Crée ou met à jour les isométriques des assemblages d'un projet.</summary>
    /// <remarks>Le rendu (vue 3D Revit ou vue de dessin 2D) est fixé par la
    /// commande dérivée. Une transaction par assemblage : une défaillance est
    /// notée dans le bilan, sans défaire les autres.</remarks>
    public abstract class CommandeGenerer : IExternalCommand
    {
        /// <summary>VRAI en 3D sur vue Revit, FAUX en 2D sur vue de dessin.</summary>
        protected abstract bool En3D { get; }

        /// <summary>
        /// The order is licence check, target assemblies, one global question about existing views,
        /// settings dialog, then one transaction per assembly. After that the last sheet or view is
        /// activated and a summary is shown.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!Licence.GardeLicence.Autoriser(data.Application)) return Result.Cancelled;

            var uidoc = data.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            // --- Quels assemblages ? Ceux sélectionnés, sinon une fenêtre de choix. ---
            var cibles = AssemblagesSelectionnes(uidoc);
            if (cibles.Count == 0)
            {
                var tous = new FilteredElementCollector(doc).OfClass(typeof(AssemblyInstance))
                                                            .Cast<AssemblyInstance>().ToList();
                if (tous.Count == 0)
                {
                    TaskDialog.Show("Isométriques", "Aucun assemblage dans ce projet.");
                    return Result.Cancelled;
                }
                // Les deux rendus ont chacun leur registre : vues iso enregistrées en 3D,
                // vues de dessin « ISO - » en 2D. La fenêtre signale un assemblage qui en a déjà une.
                var avecIso = new HashSet<long>(En3D
                                                ? Stockage.VuesIso(doc).Select(v => Compat.Id(Stockage.Lire(v).Assemblage))
                                                : tous.Where(a => new FilteredElementCollector(doc)
                                                                     .OfClass(typeof(ViewDrafting))
                                                                     .Any(v => v.Name == "ISO - " + a.AssemblyTypeName))
                                                      .Select(a => Compat.Id(a.Id)));
                var fenAssemblages = new FenetreAssemblages(
                    tous.Select(a => new FenetreAssemblages.Ligne
                    {
                        Nom = a.AssemblyTypeName,
                        AUneIso = avecIso.Contains(Compat.Id(a.Id)),
                        Cle = a
                    }).ToList(), En3D);
                // The owner keeps the dialog above Revit. If it cannot be set, the dialog still
                // opens, just without an owner.
                try { new WindowInteropHelper(fenAssemblages).Owner = data.Application.MainWindowHandle; }
                catch { }
                fenAssemblages.ShowDialog();
                // When the user picks in the model, the targets start empty. Pressing Esc during
                // the pick cancels the whole command.
                if (fenAssemblages.Valide) cibles = fenAssemblages.Choisis.Cast<AssemblyInstance>().ToList();
                else if (fenAssemblages.Designer)
                {
                    try
                    {
                        foreach (var r in uidoc.Selection.PickObjects(
                                     ObjectType.Element, new FiltreAssemblage(),
                                     "Désigne les assemblages de tuyauterie à mettre en isométrique, puis Terminer"))
                        {
                            var e = doc.GetElement(r);
                            // An assembly picked twice is added only once.
                            if (e is AssemblyInstance asm && !cibles.Any(x => x.Id == asm.Id)) cibles.Add(asm);
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                }
                else return Result.Cancelled;
            }
            // This is also reached when the dialog is validated with nothing ticked, or when
            // picking ends on no assembly.
            if (cibles.Count == 0)
            {
                TaskDialog.Show("Isométriques", "Aucun assemblage sélectionné.");
                return Result.Cancelled;
            }

            // Plusieurs assemblages dont certains ont déjà leur vue iso : on demande une
            // fois pour tous — pour un seul, la question est posée dans la boucle.
            // -1 : demander, 0 : ignorer, 1 : mettre à jour, 2 : créer une autre vue.
            int regler = -1;
            // In 2D nothing is asked: every run draws a new drafting view.
            if (En3D && cibles.Count > 1)
            {
                var avecVue = new HashSet<long>(Stockage.VuesIso(doc)
                    .Select(v => Compat.Id(Stockage.Lire(v).Assemblage)));
                // For example, with 5 targets of which 2 already have a view, the message reads "2
                // des 5".
                int dejaLa = cibles.Count(a => avecVue.Contains(Compat.Id(a.Id)));
                if (dejaLa > 0)
                {
                    var avertir = new TaskDialog("Isométriques")
                    {
                        MainInstruction = $"{dejaLa} des {cibles.Count} assemblages ont déjà leur vue iso.",
                        CommonButtons = TaskDialogCommonButtons.Cancel
                    };
                    avertir.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Mettre à jour leurs vues",
                        "Annotations recalculées ; chaque vue garde son orientation, son échelle et sa place sur la feuille.");
                    avertir.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Créer une autre vue pour chacun");
                    avertir.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Les ignorer", "Seuls les assemblages sans iso sont générés.");
                    var choix = avertir.Show();
                    if (choix == TaskDialogResult.CommandLink1) regler = 1;
                    else if (choix == TaskDialogResult.CommandLink2) regler = 2;
                    else if (choix == TaskDialogResult.CommandLink3) regler = 0;
                    else return Result.Cancelled;
                }
            }

            // Settings are loaded once and shared by every assembly in this run.
            var reglages = Coeur.Reglages.Charger();
            var bilan = new List<string>();
            View premiereVue = null;
            ViewSheet derniereFeuille = null;
            var cartouches = Revit.Feuilles.Cartouches(doc);
            var feuillesDuProjet = Revit.Feuilles.FeuillesDuProjet(doc);
            var fen = new FenetreGeneration(reglages,
                cartouches.Select(Revit.Feuilles.Nom).ToList(),
                feuillesDuProjet.Select(f => f.SheetNumber + " - " + f.Name).ToList(),
                cibles[0].AssemblyTypeName, cibles.Count, En3D,
                Revit.Nomenclatures.Gabarits(doc).Select(g => g.Name).ToList());
            try { new WindowInteropHelper(fen).Owner = data.Application.MainWindowHandle; }
            catch { }
            fen.ShowDialog();
            if (!fen.Valide) return Result.Cancelled;

            // A negative index means no existing sheet was chosen and null is passed on. A
            // non-negative index must fall inside feuillesDuProjet.
            var feuilleCible = fen.FeuilleChoisie >= 0 ? feuillesDuProjet[fen.FeuilleChoisie].Id : null;
            foreach (var asm in cibles)
            {
                var avertissements = new List<string>();
                var nom = asm.AssemblyTypeName;
                // Vue et feuille à ouvrir à la fin : celles d'avant si cet assemblage échoue.
                var vueAvant = premiereVue;
                var feuilleAvant = derniereFeuille;
                // Une transaction par assemblage, ouverte à l'intérieur du traitement :
                // un échec ne défait pas ce qui a déjà été créé pour les autres, et
                // une exception ne laisse jamais la transaction ouverte à l'abandon.
                using (var trans = new Transaction(doc, "Isométrique " + nom))
                {
                    try
                    {
                        if (En3D)
                        {
                            // Isométrique existante pour CET assemblage → on la met à jour.
                            var existante = Stockage.VuesIso(doc)
                                                    .FirstOrDefault(v => Stockage.Lire(v).Assemblage == asm.Id);
                            if (existante != null && regler == 0)
                            {
                                bilan.Add($"• {nom} : ignoré (vue « {existante.Name} » déjà présente).");
                                // The transaction has not started yet, so leaving the using block
                                // undoes nothing.
                                continue;
                            }
                            // Créer une autre vue : l'existante est laissée telle quelle.
                            if (existante != null && regler == 2) existante = null;
                            if (existante != null && regler == -1)
                            {
                                var demander = new TaskDialog("Isométriques")
                                {
                                    MainInstruction = $"L'assemblage « {nom} » a déjà sa vue « {existante.Name} ».",
                                    CommonButtons = TaskDialogCommonButtons.Cancel
                                };
                                demander.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Mettre à jour cette vue",
                                    "Les annotations sont recalculées ; la vue garde son orientation, son échelle et sa place sur la feuille.");
                                demander.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Créer une autre vue");
                                var choix = demander.Show();
                                if (choix == TaskDialogResult.CommandLink2) existante = null;
                                else if (choix != TaskDialogResult.CommandLink1) continue; // Annuler : on passe au suivant.
                            }

                            // This runs before trans.Start(), so whatever it does survives a
                            // rollback of this assembly.
                            if (reglages.VueAssemblage) Revit.FamillesIso.Assurer(doc, avertissements);

                            trans.Start();
                            var neuve = existante == null;
                            var vue = Iso3D.Generer(doc, asm, reglages, existante, avertissements,
                                reglages.Orientation, null);
                            // This is reassigned on every success, so after the loop it holds the
                            // last generated view, not the first.
                            premiereVue = vue;
                            // Une vue neuve peut recevoir une seconde vue, d'une autre orientation.
                            var vues = new List<View> { vue };
                            if (neuve && reglages.SecondeVue)
                            {
                                // DernierQuadrant is only read after the first Generer call, so
                                // the order matters. A negative setting means the opposite
                                // quadrant: quadrant 1 gives (1+2)%4 = 3. The result stays in 0–3
                                // whenever the quadrant does.
                                int orientation = reglages.OrientationSeconde >= 0
                                    ? reglages.OrientationSeconde
                                    : (Iso3D.DernierQuadrant + 2) % 4;
                                vues.Add(Iso3D.Generer(doc, asm, reglages, null, avertissements,
                                    orientation, "ISO 3D - " + nom + " (" + Iso.Orientations[orientation] + ")"));
                            }
                            // Une mise à jour ne place la vue que si elle n'est plus sur aucune feuille.
                            bool aPlacer = neuve || !Revit.Feuilles.SurUneFeuille(doc, vue);
                            ViewSheet feuille = null;
                            if (aPlacer)
                                feuille = Revit.Feuilles.Placer(doc, nom, vues,
                                    Stockage.Lire(vue)?.Nomenclatures ?? new List<ElementId>(),
                                    reglages, feuilleCible, avertissements);
                            if (feuille != null) derniereFeuille = feuille;
                        }
                        else
                        {
                            // In 2D the transaction opens at once, so extraction, drawing and
                            // placement are all undone together on failure.
                            trans.Start();
                            // Modèle réseau → disposition orthogonale avec annotations.
                            var reseau = Extraction.Lire(doc, asm, avertissements);
                            // Copie pour audit ; un échec d'écriture est sans conséquence.
                            try { reseau.Ecrire(System.IO.Path.Combine(
                                          Coeur.Reglages.Dossier, "derniers", Fichier(nom) + ".json")); }
                            catch { }
                            var analyse = Coeur.Analyse.Construire(reseau, reglages);
                            var opts = new Coeur.OptionsDessin { Renvoi = Revit.Nomenclatures.Renvois(doc), Tableaux = false };
                            var dessin = Coeur.Dessinateur.Dessiner(analyse, opts);
                            avertissements.AddRange(dessin.Alertes);

                            var rendu = new Revit.RenduRevit(doc, reglages);
                            premiereVue = rendu.Creer(dessin, Iso3D.NomVueLibre(doc, "ISO - " + nom));
                            avertissements.AddRange(rendu.Alertes);

                            // Fiches, nomenclatures et feuille seulement si des paramètres de fiche existent.
                            var parametres = Revit.Nomenclatures.Parametres(doc);
                            // With no sheet parameters, the drafting view is still created but
                            // placed on no sheet, and derniereFeuille is left unchanged.
                            if (parametres.Count > 0)
                            {
                                Revit.Nomenclatures.EcrireFiches(doc, asm, Coeur.Fiches.Calculer(analyse, dessin));
                                var nomenclatures = Revit.Nomenclatures.Creer(doc, asm, parametres, null, avertissements, reglages, false);
                                var feuille = Revit.Feuilles.Placer(doc, nom, new List<View> { premiereVue },
                                                                    nomenclatures, reglages, feuilleCible,
                                                                    avertissements);
                                if (feuille != null) derniereFeuille = feuille;
                            }
                        }
                        // Un gestionnaire d'échecs peut défaire la transaction au Commit sans lever d'exception.
                        if (trans.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("modifications annulées par Revit.");
                    }
                    catch (Exception ex)
                    {
                        // Échec : on défait cet assemblage, on le signale et on
                        // passe à l'assemblage suivant.
                        if (trans.HasStarted()) trans.RollBack();
                        premiereVue = vueAvant;          // les siennes sont défaites avec lui
                        derniereFeuille = feuilleAvant;
                        // A failure only adds a line here; the command still ends as Succeeded.
                        bilan.Add($"• {nom} : échec — " + ex.Message);
                        continue;
                    }
                }
                // After a success premiereVue is this assembly's view, so the line is named after
                // it.
                bilan.Add(CommandeGenerer.Bilan(premiereVue?.Name ?? nom, avertissements));
            }

            // The last sheet used takes priority over the last view.
            if (derniereFeuille != null) uidoc.ActiveView = derniereFeuille;
            else if (premiereVue != null) uidoc.ActiveView = premiereVue;

            if (bilan.Count > 0)
                new TaskDialog("Isométriques")
                {
                    MainInstruction = "Isométrique(s)",
                    MainContent = string.Join("\n", bilan)
                }.Show();
            // Succeeded is returned even when every assembly failed, so work committed for the
            // others is kept.
            return Result.Succeeded;
        }

        /// <summary>Liste les avertissements dans le bilan.</summary>
        public static string Bilan(string nom, List<string> alertes) =>
            "• " + nom + " : OK" + (alertes.Count > 0
                ? "\n    " + string.Join("\n    ", alertes.Distinct().Take(12))
                + (alertes.Count > 12 ? $"\n    … et {alertes.Count - 12} autre(s)" : "") : "");

        /// <summary>
        /// Les assemblages sélectionnés, directement ou par leurs vues iso :
        /// sélectionner une iso pour la régénérer ne doit pas faire tomber la
        /// commande sur le menu des assemblages.
        /// </summary>
        private static List<AssemblyInstance> AssemblagesSelectionnes(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // Keying by id merges an assembly reached several ways (directly, through its view,
            // through a member) into one entry.
            var derriere = new Dictionary<long, AssemblyInstance>();
            foreach (var id in uidoc.Selection.GetElementIds())
            {
                var e = doc.GetElement(id);
                if (e is AssemblyInstance direct)
                {
                    derriere[Compat.Id(direct.Id)] = direct;
                    continue;
                }
                if (e is View v)
                {
                    var associe = v.AssociatedAssemblyInstanceId;
                    // A view may return either null or InvalidElementId when it has no associated
                    // assembly.
                    if (associe == null || associe == ElementId.InvalidElementId)
                    {
                        // Une vue sans assemblage associé garde le lien dans ses données iso.
                        var donnees = Stockage.Lire(v);
                        if (donnees != null) associe = donnees.Assemblage;
                    }
                    if (associe != null
                        && doc.GetElement(associe) is AssemblyInstance lie)
                        derriere[Compat.Id(lie.Id)] = lie;
                    continue;
                }
                // Any other selected element that belongs to an assembly brings in the assembly
                // that contains it.
                if (e != null && e.AssemblyInstanceId != ElementId.InvalidElementId
                    && doc.GetElement(e.AssemblyInstanceId) is AssemblyInstance contenant)
                    derriere[Compat.Id(contenant.Id)] = contenant;
            }
            return derriere.Values.ToList();
        }

        /// <summary>Nom de fichier sûr à partir d'un nom quelconque.</summary>
        public static string Fichier(string nom) =>
            string.Concat(nom.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

        /// <summary>
        /// Only whole assembly instances can be picked; references such as faces or edges are
        /// always refused.
        /// </summary>
        private class FiltreAssemblage : Autodesk.Revit.UI.Selection.ISelectionFilter
        {
            public bool AllowElement(Element e) => e is AssemblyInstance;
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
