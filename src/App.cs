/*
 * Registers the add-in's ribbon tab and panel when Revit starts. Each command gets one push button
 * with a label, an icon drawn in code by Icones, and an availability class. Most buttons go grey
 * through DisponibleSiLicence or ReglagesSiLicence, while the licence button stays usable through
 * ToujoursDisponible. Startup also wires two passive hooks. A ViewActivated handler offers, once
 * per view and per change, to update a 3D iso whose assembly changed, and hands a yes answer to an
 * external event. An updater hides iso axes in each newly added view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IsoTuyauterie.Licence;
using IsoTuyauterie.Revit;

namespace IsoTuyauterie
{
    // ============================================================
    //  Ruban
    // ============================================================
    public class App : IExternalApplication
    {
        /// <summary>
        /// Used both as the ribbon tab name and as the title of the update prompt shown by
        /// SurVueActivee.
        /// </summary>
        const string Onglet = "Isométriques";

        /// <summary>
        /// Order matters here: _soudures must be assigned before MajBoutonSoudures runs, and
        /// _evenement and _externe must exist before SurVueActivee is subscribed, because the
        /// handler uses both.
        /// </summary>
        public Result OnStartup(UIControlledApplication app)
        {
            // If creating the tab throws, for example because a tab with this name already exists,
            // startup goes on and the panel below is added to that tab.
            try { app.CreateRibbonTab(Onglet); } catch { }

            // Every button below goes on this single panel.
            var panel = app.CreateRibbonPanel(Onglet, "Tuyauterie");

            // Each button pairs the assembly path from Dll with the command's full type name,
            // which Revit uses to load and run the command on click. The availability class is
            // named the same way, by full type name.
            panel.AddItem(new PushButtonData("Iso3D", "Iso\n3D", Dll,
                typeof(CommandeIso3D).FullName)
            {
                ToolTip = "Vue 3D « ISO 3D - <assemblage> » à placer sur une feuille : iso à l'échelle en transparence, axes en tirets rouges, cotes rouges entre points d'axe, pentes, niveaux, repères ; crée les nomenclatures « <assemblage> - Nomenclature » et « - Débit des tubes ».",
                LongDescription = "Plusieurs à la fois : sélectionne des assemblages dans le modèle, ou des vues d'assemblage / isos / nomenclatures dans l'arborescence du projet, puis clique. Sans sélection, une liste à cocher de tous les assemblages s'ouvre. Une vue déjà existante est mise à jour sans changer de place sur la feuille.",
                LargeImage = Icones.Iso(32), Image = Icones.Iso(16),
                AvailabilityClassName = typeof(DisponibleSiLicence).FullName
            });

            panel.AddItem(new PushButtonData("IsoMaj", "Mettre\nà jour", Dll,
                typeof(CommandeMiseAJour).FullName)
            {
                ToolTip = "Met à jour la vue iso active, ou — depuis une autre vue — toutes les vues iso dont l'assemblage a changé (annotations, repères ; les nomenclatures suivent l'assemblage d'elles-mêmes).",
                LargeImage = Icones.MiseAJour(32), Image = Icones.MiseAJour(16),
                AvailabilityClassName = typeof(DisponibleSiLicence).FullName
            });

            // « Remettre en place » recrée les axes et cotes dans LEUR vue.
            panel.AddItem(new PushButtonData("IsoRemettre", "Remettre\nen place", Dll,
                typeof(CommandeRemettreEnPlace).FullName)
            {
                ToolTip = "Axes, cotes et annotations des isos recréés dans leur propre vue (vue active ou toutes les vues, au choix) ; ce qui apparaît à tort dans d'autres vues est retiré.",
                LargeImage = Icones.Remettre(32), Image = Icones.Remettre(16),
                AvailabilityClassName = typeof(DisponibleSiLicence).FullName
            });

            panel.AddItem(new PushButtonData("IsoSchema", "Iso\nschématique", Dll,
                typeof(CommandeSchema).FullName)
            {
                ToolTip = "Vue de dessin « ISO - <assemblage> » non à l'échelle : longueurs compressées, symboles modifiables (groupes « ISO - … »), cotes entre points d'axe, tableaux.",
                LargeImage = Icones.Schema(32), Image = Icones.Schema(16),
                AvailabilityClassName = typeof(DisponibleSiLicence).FullName
            });

            // Les feuilles seules : les isos d'abord, la feuille ensuite,
            // sans rien régénérer.
            panel.AddItem(new PushButtonData("IsoFeuilles", "Feuilles", Dll,
                typeof(CommandeFeuilles).FullName)
            {
                ToolTip = "Crée seulement les feuilles des isos déjà générées (vues 3D, 2e orientation, nomenclatures), sans rien régénérer : cartouche, numéro et nom tirés de l'assemblage. Sélectionne des isos dans l'arborescence, ou coche-les dans la liste.",
                LargeImage = Icones.Feuille(32), Image = Icones.Feuille(16),
                AvailabilityClassName = typeof(DisponibleSiLicence).FullName
            });

            // Extraction des vues ISO : PDF + DWG, dans un dossier ISO à côté
            // du modèle.
            panel.AddItem(new PushButtonData("ExporterIso", "Exporter\nPDF / DWG", Dll,
                typeof(CommandeExporter).FullName)
            {
                ToolTip = "Exporte l'isométrique active (ou toutes les vues « ISO - … ») en PDF et DWG, dans un dossier ISO à côté du modèle.",
                LargeImage = Icones.Export(32), Image = Icones.Export(16),
                AvailabilityClassName = typeof(DisponibleSiLicence).FullName
            });

            // Soudures : activer / désactiver les points de joint numérotés.
            // Le bouton porte l'état.
            _soudures = panel.AddItem(new PushButtonData("IsoSoudures", "Soudures", Dll,
                typeof(CommandeSoudures).FullName)
            {
                ToolTip = "Active / désactive les points de soudure numérotés S1…Sn (raccords à souder ; brides boulonnées et accessoires exclus).",
                LargeImage = Icones.Soudure(32), Image = Icones.Soudure(16),
                AvailabilityClassName = typeof(DisponibleSiLicence).FullName
            }) as PushButton;
            // Reads the saved Soudures setting so the label shows the current state from the
            // start. This must come after _soudures is assigned above, since MajBoutonSoudures
            // does nothing while that field is null.
            MajBoutonSoudures(Coeur.Reglages.Charger().Soudures);

            // Licence : activer, acheter, état.
            panel.AddItem(new PushButtonData("LicenceIso", "Licence", Dll,
                typeof(Licence.CommandeLicence).FullName)
            {
                ToolTip = "État de la licence (essai, abonnement Autodesk App Store, clé d'achat direct), activation, achat.",
                LargeImage = Icones.Licence(32), Image = Icones.Licence(16),
                // Toujours disponible : sans licence c'est le seul moyen
                // d'en avoir une.
                AvailabilityClassName = typeof(ToujoursDisponible).FullName
            });

            // Uses ReglagesSiLicence rather than DisponibleSiLicence, so this button does not need
            // an open document.
            panel.AddItem(new PushButtonData("ReglagesIso", "Réglages", Dll,
                typeof(CommandeReglages).FullName)
            {
                ToolTip = "Couleurs (cotes, axes, soudures, textes, arêtes), transparence, hauteur des textes, cotes de détail, rangées de cotes, soudures, bulles, Nord, tolérances, règles de reconnaissance des accessoires.",
                Image = Icones.Reglages(16), LargeImage = Icones.Reglages(32),
                AvailabilityClassName = typeof(ReglagesSiLicence).FullName
            });

            // Échauffe la vérification de licence au démarrage : la première
            // commande répond alors plus vite.
            if (Licence.ConfigLicence.Configuree)
                try { Licence.Licence.Etat(); } catch { }

            // The handler object is kept so SurVueActivee can set its Vue property before raising.
            // ExternalEvent.Create wraps it so the work runs later, when Revit calls the handler
            // in API context, not inside the view-activation callback.
            _evenement = new EvenementMiseAJour();
            _externe   = ExternalEvent.Create(_evenement);
            app.ViewActivated += SurVueActivee;

            // Masque les axes des isos dans les vues nouvellement créées.
            try
            {
                // The updater id is built from this add-in's id, so the updater belongs to the
                // add-in that registers it.
                var upd = new MasquageAxesNouvellesVues(app.ActiveAddInId);
                // The second argument marks the updater as optional in the Revit API, so a
                // document touched by it does not require this add-in to be present later.
                UpdaterRegistry.RegisterUpdater(upd, true);
                // The trigger fires only on element addition and only for elements of class View,
                // so Execute receives newly created views and nothing else.
                UpdaterRegistry.AddTrigger(upd.GetUpdaterId(),
                    new ElementClassFilter(typeof(View)), Element.GetChangeTypeElementAddition());
            }
            catch { }
            return Result.Succeeded;
        }

        /// <summary>
        /// Stays null if AddItem's result is not a PushButton. MajBoutonSoudures checks for this
        /// before touching it.
        /// </summary>
        static PushButton _soudures;

        /// <summary>
        /// Le bouton « Soudures » annonce l'état : un clic suffit pour
        /// changer.
        /// </summary>
        public static void MajBoutonSoudures(bool actif)
        {
            // Example: true sets the label to "Soudures\nactivées", and the \n splits it over two
            // lines on a large button.
            if (_soudures != null) _soudures.ItemText = actif ? "Soudures\nactivées" : "Soudures\ndésactivées";
        }

        /// <summary>
        /// Location of the loaded add-in assembly. Every PushButtonData needs it so Revit knows
        /// which file holds the command classes.
        /// </summary>
        static string Dll => System.Reflection.Assembly.GetExecutingAssembly().Location;
        static EvenementMiseAJour _evenement;
        static ExternalEvent _externe;
        /// <summary>
        /// Keys of prompts already shown in this session, built in SurVueActivee. The set is
        /// static, so it persists across documents and views until Revit closes.
        /// </summary>
        static readonly HashSet<string> _dejaDemande = new HashSet<string>();

        /// <summary>
        /// Propose la mise à jour quand l'utilisateur rouvre une vue Iso dont
        /// l'assemblage a changé (un seul prompt par vue et par changement).
        /// </summary>
        static void SurVueActivee(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
        {
            try
            {
                // Only 3D views qualify. Drawing views from the schematic command never trigger a
                // prompt.
                if (!(e.CurrentActiveView is View3D iso)) return;
                // Réglage « proposer la mise à jour » : ignore tout de suite
                // s'il est désactivé.
                if (!Coeur.Reglages.Charger().ProposerMiseAJour) return;
                // A view with no stored data from this add-in is not an iso, so it is left alone.
                var donnees = Stockage.Lire(iso);
                if (donnees == null) return;
                // Garde-fou licence (silencieux : la proposition vient d'un
                // simple clic de navigation, on n'interrompt pas par un
                // message ; la commande, elle, demande la licence).
                if (!GardeLicence.AutoriseSansQuestion()) return;

                var doc = e.Document;
                AssemblyInstance assemblage;
                // Stops unless the assembly changed and was found; the out parameter supplies the
                // name shown in the prompt.
                if (!Iso3D.AChange(doc, iso, out assemblage) || assemblage == null) return;

                // Example: document path P, view UniqueId U and stored signature S give the key
                // "P|U|S". Once the iso is regenerated and its stored signature changes, the key
                // is new and a later change can prompt again.
                string cle = doc.PathName + "|" + iso.UniqueId + "|" + donnees.Signature;
                // HashSet.Add returns false for a key already present, so a repeated visit after
                // an answer, yes or no, shows nothing.
                if (!_dejaDemande.Add(cle)) return;

                var td = new TaskDialog(Onglet)
                {
                    MainInstruction = "L'assemblage « " + assemblage.AssemblyTypeName + " » a changé depuis la dernière génération de cette iso.",
                    MainContent = "Mettre à jour la vue maintenant ? (annotations et repères recalculés ; la vue garde sa place sur la feuille)",
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.Yes
                };
                // Answering no only records the key above. The view stays as it is until the user
                // runs the update command.
                if (td.Show() == TaskDialogResult.Yes)
                {
                    // Vue must be set before Raise, because the external handler reads it later to
                    // know which view to update.
                    _evenement.Vue = iso.Id;
                    _externe.Raise();
                }
            }
            catch { /* Passif : ne gêne jamais la navigation. */ }
        }

        public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;
    }

    /// <summary>
    /// Disponibilité « toujours » : pour les commandes qui doivent rester
    /// accessibles sans licence (afficher la licence, l'activer). Sans cela
    /// Revit grise le bouton — et l'utilisateur ne peut plus rien faire.
    /// </summary>
    public class ToujoursDisponible : IExternalCommandAvailability
    {
        /// <summary>
        /// Returns true even with no open document, so the licence command can run in any state.
        /// </summary>
        public bool IsCommandAvailable(UIApplication app, CategorySet categories) => true;
    }

    /// <summary>
    /// Disponibilité des commandes : document actif ET licence valide.
    /// Sans licence, Revit grise le bouton — l'utilisateur voit qu'il faut
    /// activer sans avoir à lancer la commande pour s'en rendre compte.
    /// </summary>
    public class DisponibleSiLicence : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication app, CategorySet categories)
        {
            // Called on each availability query, before the answer is computed.
            GardeLicence.VerifierEnFond(app);
            // Both conditions are required: with no active UI document, such as on the start
            // screen, the button is grey even with a valid licence.
            return app.ActiveUIDocument != null && GardeLicence.AutoriseSansQuestion();
        }
    }

    /// <summary>
    /// Disponibilité de « Réglages » : grisé sans licence, avec le même
    /// réveil de la vérification que les autres commandes.
    /// </summary>
    public class ReglagesSiLicence : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication app, CategorySet categories)
        {
            GardeLicence.VerifierEnFond(app);
            // Unlike DisponibleSiLicence, this does not require an active document, only the
            // licence check.
            return GardeLicence.AutoriseSansQuestion();
        }
    }

    /// <summary>
    /// Masque les axes des isométriques dans les nouvelles vues.
    /// </summary>
    public class MasquageAxesNouvellesVues : IUpdater
    {
        /// <summary>
        /// Returned unchanged by GetUpdaterId, so registration in OnStartup and the trigger added
        /// there refer to the same updater.
        /// </summary>
        readonly UpdaterId _id;

        public MasquageAxesNouvellesVues(AddInId addin)
        {
            // The GUID is fixed in code, so the updater keeps the same identity each time Revit
            // starts.
            _id = new UpdaterId(addin, new Guid("5B2E8C1D-7A44-4F0E-A9B3-6C1D2E8F4A71"));
        }

        public void Execute(UpdaterData data)
        {
            var doc = data.GetDocument();
            // Only added elements that really are View instances are handled. Each view gets its
            // own try, so a failure on one does not stop the others.
            foreach (ElementId id in data.GetAddedElementIds())
                if (doc.GetElement(id) is View nouvelle)
                    try { Iso3D.MasquerAxesDans(nouvelle); } catch { }
        }

        public string GetAdditionalInformation() => "Masque les axes des isométriques dans les nouvelles vues.";
        /// <summary>
        /// Places this updater among those Revit runs for view changes.
        /// </summary>
        public ChangePriority GetChangePriority() => ChangePriority.Views;
        public UpdaterId GetUpdaterId() => _id;
        public string GetUpdaterName() => "Isométriques - masquage des axes";
    }

    /// <summary>
    /// Icônes vectorielles du ruban (un modèle par bouton), dessinées en
    /// code sur une grille de 32 unités.
    /// </summary>
    static class Icones
    {
        /// <summary>
        /// Frozen brushes are immutable, so these shared fields can be reused by every icon and on
        /// any thread.
        /// </summary>
        static readonly System.Windows.Media.SolidColorBrush Bleu = Figer(System.Windows.Media.Color.FromRgb(31, 78, 121));
        static readonly System.Windows.Media.SolidColorBrush Orange = Figer(System.Windows.Media.Color.FromRgb(224, 123, 0));

        static System.Windows.Media.SolidColorBrush Figer(System.Windows.Media.Color c)
        {
            var b = new System.Windows.Media.SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Every icon is drawn in 32-unit coordinates and scaled to the requested size. Example:
        /// for 16 pixels the scale is 0.5, so point (29, 2) lands at (14.5, 1).
        /// </summary>
        static BitmapSource Dessiner(int taille, System.Action<System.Windows.Media.DrawingContext> dessin)
        {
            var v = new System.Windows.Media.DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                // The scale is pushed before the drawing callback and popped after it, so it
                // applies only to that icon's drawing.
                dc.PushTransform(new System.Windows.Media.ScaleTransform(taille / 32.0, taille / 32.0));
                dessin(dc);
                dc.Pop();
            }
            // At 96 dpi one device-independent unit is one pixel, so a 32-pixel bitmap shows the
            // grid unscaled. Pbgra32 keeps transparency outside the drawn shapes.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(taille, taille, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(v);
            // The rendered bitmap is frozen so Revit can use it as a ribbon image from any thread.
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Draws a blue three-segment polyline, then a filled orange shape and a thin orange
        /// stroke.
        /// </summary>
        public static BitmapSource Iso(int t) => Dessiner(t, dc =>
        {
            var bleu = new System.Windows.Media.Pen(Bleu, 3)
            { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round,
              LineJoin = System.Windows.Media.PenLineJoin.Round };
            var geo = new System.Windows.Media.StreamGeometry();
            using (var g = geo.Open())
            {
                g.BeginFigure(new System.Windows.Point(3, 27), false, false);
                g.LineTo(new System.Windows.Point(14, 21), true, true);
                g.LineTo(new System.Windows.Point(14, 9), true, true);
                g.LineTo(new System.Windows.Point(29, 2), true, true);
            }
            dc.DrawGeometry(null, bleu, geo);
            var bec = new System.Windows.Media.StreamGeometry();
            using (var g = bec.Open())
            {
                // The figure is closed and filled. Its edges (5,21)-(11,28) and (11,21)-(5,28)
                // cross at (8, 24.5), giving two triangles that touch at one point.
                g.BeginFigure(new System.Windows.Point(5, 21), true, true);
                g.LineTo(new System.Windows.Point(11, 28), true, true);
                g.LineTo(new System.Windows.Point(11, 21), true, true);
                g.LineTo(new System.Windows.Point(5, 28), true, true);
            }
            dc.DrawGeometry(Orange, new System.Windows.Media.Pen(Orange, 1), bec);
            dc.DrawLine(new System.Windows.Media.Pen(Orange, 1.2), new System.Windows.Point(18, 15), new System.Windows.Point(27, 10));
        });

        // Schéma compressé : polyligne bleue et zigzag orange.
        public static BitmapSource Schema(int t) => Dessiner(t, dc =>
        {
            var bleu = new System.Windows.Media.Pen(Bleu, 2)
            { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round };
            dc.DrawLine(bleu, new System.Windows.Point(3, 26), new System.Windows.Point(14, 20));
            dc.DrawLine(bleu, new System.Windows.Point(14, 20), new System.Windows.Point(14, 9));
            dc.DrawLine(bleu, new System.Windows.Point(14, 9), new System.Windows.Point(29, 3));
            var orange = new System.Windows.Media.Pen(Orange, 1.5);
            dc.DrawLine(orange, new System.Windows.Point(19, 4), new System.Windows.Point(25, 10));
            dc.DrawLine(orange, new System.Windows.Point(25, 10), new System.Windows.Point(25, 4));
            dc.DrawLine(orange, new System.Windows.Point(25, 4), new System.Windows.Point(19, 10));
            dc.DrawLine(orange, new System.Windows.Point(19, 10), new System.Windows.Point(19, 4));
        });

        // Mettre à jour : deux arcs en boucle avec leurs flèches.
        public static BitmapSource MiseAJour(int t) => Dessiner(t, dc =>
        {
            var bleu = new System.Windows.Media.Pen(Bleu, 2.5)
            { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round };
            // Arc haut, de gauche à droite en sens horaire.
            dc.DrawGeometry(null, bleu, new System.Windows.Media.PathGeometry(new[]
            {
                new System.Windows.Media.PathFigure(new System.Windows.Point(6, 16), new[]
                {
                    new System.Windows.Media.ArcSegment(new System.Windows.Point(26, 16),
                        new System.Windows.Size(10, 10), 0, false, System.Windows.Media.SweepDirection.Clockwise, true)
                }, false)
            }));
            // Flèche de l'arc haut, à droite.
            dc.DrawLine(bleu, new System.Windows.Point(26, 16), new System.Windows.Point(29, 11));
            // Both arrow strokes start at the arc's end point (26, 16), so the head sits on the
            // tip.
            dc.DrawLine(bleu, new System.Windows.Point(26, 16), new System.Windows.Point(21, 13));

            // Arc bas, de droite à gauche en sens horaire. Flèche à gauche.
            var orange = new System.Windows.Media.Pen(Orange, 2.5)
            { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round };
            dc.DrawGeometry(null, orange, new System.Windows.Media.PathGeometry(new[]
            {
                new System.Windows.Media.PathFigure(new System.Windows.Point(26, 19), new[]
                {
                    new System.Windows.Media.ArcSegment(new System.Windows.Point(6, 19),
                        new System.Windows.Size(10, 10), 0, false, System.Windows.Media.SweepDirection.Clockwise, true)
                }, false)
            }));
            dc.DrawLine(orange, new System.Windows.Point(6, 19), new System.Windows.Point(3, 24));
            dc.DrawLine(orange, new System.Windows.Point(6, 19), new System.Windows.Point(11, 22));
        });

        // Feuille : page avec un cartouche et un tracé orange.
        public static BitmapSource Feuille(int t) => Dessiner(t, dc =>
        {
            var page = new System.Windows.Media.Pen(Bleu, 2) { LineJoin = System.Windows.Media.PenLineJoin.Round };
            dc.DrawRectangle(System.Windows.Media.Brushes.White, page, new System.Windows.Rect(4, 7, 24, 18));
            dc.DrawRectangle(null, new System.Windows.Media.Pen(Bleu, 1.2), new System.Windows.Rect(19, 19, 8, 5));
            var orange = new System.Windows.Media.Pen(Orange, 2.5)
            { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round,
              LineJoin = System.Windows.Media.PenLineJoin.Round };
            dc.DrawLine(orange, new System.Windows.Point(8, 20), new System.Windows.Point(13, 12));
            dc.DrawLine(orange, new System.Windows.Point(13, 12), new System.Windows.Point(22, 12));
        });

        // Remettre en place : cadre, tiret rouge en diagonale et coche.
        public static BitmapSource Remettre(int t) => Dessiner(t, dc =>
        {
            var plan = new System.Windows.Media.Pen(Bleu, 2) { LineJoin = System.Windows.Media.PenLineJoin.Round };
            dc.DrawRectangle(null, plan, new System.Windows.Rect(4, 6, 24, 20));
            var rouge = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(208, 16, 16)), 2)
            { DashStyle = new System.Windows.Media.DashStyle(new double[] { 2, 1.2 }, 0) };
            dc.DrawLine(rouge, new System.Windows.Point(8, 22), new System.Windows.Point(24, 10));
            var orange = new System.Windows.Media.Pen(Orange, 2.5)
            { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round };
            dc.DrawLine(orange, new System.Windows.Point(10, 14), new System.Windows.Point(14, 18));
            dc.DrawLine(orange, new System.Windows.Point(14, 18), new System.Windows.Point(22, 9));
        });

        // Soudures : tube avec un point de soudure.
        public static BitmapSource Soudure(int t) => Dessiner(t, dc =>
        {
            var cordon = new System.Windows.Media.Pen(Bleu, 3)
            { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round };
            dc.DrawLine(cordon, new System.Windows.Point(3, 22), new System.Windows.Point(29, 10));
            dc.DrawEllipse(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 60, 220)),
                null, new System.Windows.Point(16, 16), 5, 5);
            // The small white disc drawn over the blue one leaves a ring.
            dc.DrawEllipse(System.Windows.Media.Brushes.White, null, new System.Windows.Point(16, 16), 2, 2);
        });

        // Licence : clé (anneau + tige avec dents).
        public static BitmapSource Licence(int t) => Dessiner(t, dc =>
        {
            var bleu = new System.Windows.Media.Pen(Bleu, 2.5);
            dc.DrawEllipse(null, bleu, new System.Windows.Point(11, 16), 6, 6);
            dc.DrawLine(bleu, new System.Windows.Point(17, 16), new System.Windows.Point(29, 16));
            dc.DrawLine(bleu, new System.Windows.Point(25, 16), new System.Windows.Point(25, 21));
            dc.DrawLine(bleu, new System.Windows.Point(29, 16), new System.Windows.Point(29, 21));
            dc.DrawEllipse(Orange, null, new System.Windows.Point(11, 16), 2.5, 2.5);
        });

        // Page -> exportation (PDF / DWG).
        public static BitmapSource Export(int t) => Dessiner(t, dc =>
        {
            dc.DrawRectangle(System.Windows.Media.Brushes.White,
                new System.Windows.Media.Pen(Bleu, 2), new System.Windows.Rect(5, 3, 18, 25));
            dc.DrawLine(new System.Windows.Media.Pen(Bleu, 1.5), new System.Windows.Point(9, 10), new System.Windows.Point(19, 10));
            dc.DrawLine(new System.Windows.Media.Pen(Bleu, 1.5), new System.Windows.Point(9, 15), new System.Windows.Point(16, 15));
            var fleche = new System.Windows.Media.Pen(Orange, 3)
            { EndLineCap = System.Windows.Media.PenLineCap.Round, StartLineCap = System.Windows.Media.PenLineCap.Round };
            dc.DrawLine(fleche, new System.Windows.Point(17, 22), new System.Windows.Point(29, 22));
            dc.DrawLine(fleche, new System.Windows.Point(25, 18), new System.Windows.Point(29, 22));
            dc.DrawLine(fleche, new System.Windows.Point(25, 26), new System.Windows.Point(29, 22));
        });
        public static BitmapSource Reglages(int t) => Dessiner(t, dc =>
        {
            var pen = new System.Windows.Media.Pen(Bleu, 2.5);
            dc.DrawEllipse(null, pen, new System.Windows.Point(16, 16), 7, 7);
            for (int i = 0; i < 8; i++)
            {
                // Eight spokes spaced π/4 apart, from radius 9 to 13 around (16, 16), outside the
                // ring of radius 7. Example: i = 2 gives a = π/2 and a spoke from (16, 25) to (16,
                // 29), pointing down because screen y grows downward.
                double a = i * System.Math.PI / 4;
                dc.DrawLine(pen,
                    new System.Windows.Point(16 + System.Math.Cos(a) * 9, 16 + System.Math.Sin(a) * 9),
                    new System.Windows.Point(16 + System.Math.Cos(a) * 13, 16 + System.Math.Sin(a) * 13));
            }
            dc.DrawEllipse(Orange, null, new System.Windows.Point(16, 16), 2.5, 2.5);
        });
    }
}
