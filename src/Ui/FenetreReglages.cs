/*
 * Builds a tabbed settings window that edits a Reglages instance in place. Each page builder
 * creates controls pre-filled through getter lambdas and registers a matching reader closure in
 * _lire. Nothing is written back until Enregistrer runs the readers in registration order and then
 * persists through Reglages.Enregistrer. The two DataGrid pages edit copies held in observable row
 * lists and rebuild the Reglages lists from those rows at that point. After the window closes, the
 * caller reads Enregistre and MettreAJourTout to decide whether to regenerate iso views.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IsoTuyauterie.Coeur;

namespace IsoTuyauterie.Ui;

/// <summary>Fenêtre de réglage des options d'iso (toutes les valeurs de Reglages.cs), avec gestion
/// des règles de reconnaissance. Retour : Enregistrer met à jour toutes les vues iso du projet.</summary>
public class FenetreReglages : Window
{
    /// <summary>
    /// Set only after Reglages.Enregistrer succeeds, from either the save button or the defaults
    /// button. It stays false on Annuler, on closing the window and on a failed save.
    /// </summary>
    public bool Enregistre { get; private set; }
    /// <summary>
    /// The property pattern yields false when the checkbox is not built yet and when IsChecked is
    /// false or null, so the nullable bool needs no separate check.
    /// </summary>
    public bool MettreAJourTout => _majTout is { IsChecked: true };

    private readonly Reglages _r;
    /// <summary>
    /// Holds deferred readers, one per edited control or grid, appended in the order the pages are
    /// built. Order matters: PageSchema's LongueurMax reader clamps against _r.LongueurMin, which
    /// its earlier reader has already updated. With a minimum typed as 10 and a maximum typed as 5,
    /// the minimum becomes 10 and the maximum becomes Math.Max(10, 5) = 10.
    /// </summary>
    private readonly List<Action> _lire = new();
    /// <summary>
    /// Editable copies of _r.Regles. The grid works on these rows, and _r is only replaced when the
    /// PageRegles reader runs.
    /// </summary>
    private readonly ObservableCollection<LigneRegle> _regles = new();
    private readonly ObservableCollection<LigneSymbole> _symboles = new();
    private CheckBox? _majTout;
    /// <summary>
    /// Family names offered as extra symbol sources. This is never null, because the constructor
    /// substitutes an empty list.
    /// </summary>
    private readonly IList<string> _symbolesProjet;
    private static readonly Brush Bleu = new SolidColorBrush(Color.FromRgb(31, 78, 121));

    /// <summary>
    /// Row model for the recognition grid. Because Nature has a default, a row added through the
    /// grid's blank line starts as Vanne.
    /// </summary>
    public class LigneRegle
    {
        public string Motif { get; set; } = "";
        public string Nature { get; set; } = "Vanne";
    }

    /// <summary>
    /// Row model for the symbol grid. A new row starts with an empty Source and is dropped on save
    /// unless a symbol is chosen.
    /// </summary>
    public class LigneSymbole
    {
        public string Motif { get; set; } = "";       // texte recherché (optionnel)
        public string Nature { get; set; } = "Vanne";
        public string Source { get; set; } = "";      // "Symbole ISO : Nom" ou symbole du projet
    }

    public FenetreReglages(Reglages r, IList<string>? symbolesProjet = null)
    {
        _r = r;
        _symbolesProjet = symbolesProjet ?? new List<string>();
        Title = "Isométriques — réglages";
        Width = 640; Height = 640; MinWidth = 560; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Background = new SolidColorBrush(Color.FromRgb(245, 246, 248));

        // The page builders run here, so each one registers its readers in tab order; see _lire.
        var onglets = new TabControl { Margin = new Thickness(12, 12, 12, 0) };
        onglets.Items.Add(Onglet("Couleurs et rendu", PageCouleurs()));
        onglets.Items.Add(Onglet("Cotes et repères", PageCotes()));
        onglets.Items.Add(Onglet("Géométrie", PageGeometrie()));
        onglets.Items.Add(Onglet("Iso schématique", PageSchema()));
        onglets.Items.Add(Onglet("Reconnaissance", PageRegles()));
        onglets.Items.Add(Onglet("Symboles (iso 2D)", PageSymboles()));

        // LastChildFill is off so the last added button keeps its own width instead of stretching
        // across the footer.
        var pied = new DockPanel { Margin = new Thickness(12), LastChildFill = false };
        _majTout = new CheckBox
        {
            Content = "Mettre à jour toutes les vues iso du projet après l'enregistrement",
            VerticalAlignment = VerticalAlignment.Center, IsChecked = true,
        };
        // Because it is docked Top before the buttons, the checkbox takes the full footer width on
        // its own row above them.
        DockPanel.SetDock(_majTout, Dock.Top);
        pied.Children.Add(_majTout);
        var defaut = Bouton("Valeurs par défaut", false);
        // Resets and saves immediately without running _lire, so any edits made in the form are
        // discarded.
        defaut.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "Remettre tous les réglages par défaut ?", Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var neuf = new Reglages();
            // recopie champ à champ (mêmes champs publics)
            foreach (var f in typeof(Reglages).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                f.SetValue(_r, f.GetValue(neuf));
            // On failure the message is shown and the window stays open with Enregistre still
            // false, although _r already holds the default field values in memory.
            try { _r.Enregistrer(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Enregistrement impossible : " + ex.Message, Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            Enregistre = true; // l'iso se régénérera avec les valeurs par défaut
            Close();
        };
        DockPanel.SetDock(defaut, Dock.Left);
        pied.Children.Add(defaut);
        var annuler = Bouton("Annuler", false);
        annuler.Click += (_, _) => Close();
        var ok = Bouton("Enregistrer", true);
        ok.Click += (_, _) => Enregistrer();
        // Both buttons are docked Right. ok is added first, so it sits at the far right and
        // annuler ends up to its left.
        DockPanel.SetDock(ok, Dock.Right);
        DockPanel.SetDock(annuler, Dock.Right);
        pied.Children.Add(ok);
        pied.Children.Add(annuler);

        var racine = new DockPanel();
        // The footer is added before the tabs so it keeps the bottom strip, and the TabControl, as
        // the last child, fills the rest.
        DockPanel.SetDock(pied, Dock.Bottom);
        racine.Children.Add(pied);
        racine.Children.Add(onglets);
        Content = racine;
    }

    // ---------------------------------------------------------------------
    // Pages
    // ---------------------------------------------------------------------
    private UIElement PageCouleurs()
    {
        var p = Page();
        Titre(p, "Couleurs");
        Couleur(p, "Cotes (longueurs, angles, pentes)", () => _r.CouleurCotes, v => _r.CouleurCotes = v);
        Couleur(p, "Axes de la tuyauterie (tirets)", () => _r.CouleurAxes, v => _r.CouleurAxes = v);
        Couleur(p, "Points de soudure", () => _r.CouleurSoudures, v => _r.CouleurSoudures = v);
        Couleur(p, "Textes (DN, repères, renvois)", () => _r.CouleurTextes, v => _r.CouleurTextes = v);
        Couleur(p, "Arêtes 3D et lignes de construction", () => _r.CouleurAretes, v => _r.CouleurAretes = v);
        Titre(p, "Rendu de la vue 3D");
        // Out-of-range values are clamped rather than rejected: 150 becomes 100 and -5 becomes 0.
        Entier(p, "Transparence des tubes et raccords (%)", () => _r.Transparence, v => _r.Transparence = Math.Clamp(v, 0, 100));
        Nombre(p, "Hauteur des textes (mm papier)", () => _r.TailleTexte, v => _r.TailleTexte = Math.Max(1, v));
        Aide(p, "Les couleurs sont appliquées aux styles « ISO - … » à chaque génération ou mise à jour.");
        return p;
    }

    private UIElement PageCotes()
    {
        var p = Page();
        Titre(p, "Cotes");
        Case(p, "Cotes de détail : épaisseurs des brides, joints, face-à-face des accessoires",
            () => _r.CotesDetail, v => _r.CotesDetail = v);
        Case(p, "Cote totale de chaque alignement", () => _r.CoteTotaleParAlignement, v => _r.CoteTotaleParAlignement = v);
        Choix(p, "Tronçon en pente coté en", new[] { "Horizontale", "Reelle" },
            new[] { "projection horizontale", "longueur réelle" }, () => _r.CoteEnPente, v => _r.CoteEnPente = v);
        // The setter lambdas enforce lower bounds on save; for example, a distance typed as 1 is
        // stored as 2.
        Nombre(p, "1re rangée de cotes : distance au tube (mm papier)", () => _r.PremiereRangee, v => _r.PremiereRangee = Math.Max(2, v));
        Nombre(p, "Écart entre rangées de cotes (mm papier)", () => _r.EcartRangees, v => _r.EcartRangees = Math.Max(2, v));
        Titre(p, "Repères et annotations");
        Case(p, "Points de soudure S1…Sn", () => _r.Soudures, v => _r.Soudures = v);
        Case(p, "Bulles de repère aussi sur les coudes et les brides", () => _r.ReperesCoudesBrides, v => _r.ReperesCoudesBrides = v);
        Case(p, "Altitudes d'axe (Z axe ±x,xxx)", () => _r.CotesNiveau, v => _r.CotesNiveau = v);
        Case(p, "Proposer la mise à jour à l'ouverture d'une iso dont l'assemblage a changé",
            () => _r.ProposerMiseAJour, v => _r.ProposerMiseAJour = v);
        Case(p, "Flèche du Nord", () => _r.FlecheNord, v => _r.FlecheNord = v);
        // Empty text, or a format without the {0} placeholder, falls back to DN{0}, so the later
        // substitution always has a place for the diameter.
        Texte(p, "Format du DN", () => _r.FormatDN, v => _r.FormatDN = string.IsNullOrWhiteSpace(v) || !v.Contains("{0}") ? "DN{0}" : v);
        Aide(p, "Format du DN : {0} est remplacé par le diamètre (ex. « DN{0} », « Ø{0} »).");
        return p;
    }

    private UIElement PageGeometrie()
    {
        var p = Page();
        Titre(p, "Lecture de la géométrie");
        // The floors keep the angle tolerance and the maximum slope strictly positive, while a
        // null slope of zero is allowed.
        Nombre(p, "Tolérance d'angle pour un tronçon « sur un axe » (°)", () => _r.ToleranceAngle, v => _r.ToleranceAngle = Math.Max(0.01, v));
        Nombre(p, "Pente nulle : en dessous, le tronçon est horizontal (%)", () => _r.PenteNulle, v => _r.PenteNulle = Math.Max(0, v));
        Nombre(p, "Pente maxi : au-delà, biais vertical avec triangle (%)", () => _r.PenteMax, v => _r.PenteMax = Math.Max(0.1, v));
        Case(p, "Orienter l'iso sur la direction dominante du réseau (bâtiment tourné)", () => _r.OrienterSurReseau, v => _r.OrienterSurReseau = v);
        return p;
    }

    private UIElement PageSchema()
    {
        var p = Page();
        Titre(p, "Longueurs dessinées (non à l'échelle)");
        Nombre(p, "Longueur mini d'un tronçon (mm papier)", () => _r.LongueurMin, v => _r.LongueurMin = Math.Max(2, v));
        // Relies on reader order: LongueurMin is written first, so the maximum is clamped against
        // the new minimum rather than the old one.
        Nombre(p, "Longueur maxi d'un tronçon (mm papier)", () => _r.LongueurMax, v => _r.LongueurMax = Math.Max(_r.LongueurMin, v));
        Nombre(p, "Facteur (longueur dessinée = facteur × √longueur réelle)", () => _r.Facteur, v => _r.Facteur = Math.Max(0.05, v));
        Nombre(p, "Décalage des cotes (mm papier)", () => _r.DecalageCote, v => _r.DecalageCote = Math.Max(1, v));
        Entier(p, "Échelle de la vue de dessin (1:…)", () => _r.EchelleVue, v => _r.EchelleVue = Math.Max(1, v));
        return p;
    }

    private UIElement PageSymboles()
    {
        var panneau = new DockPanel { Margin = new Thickness(12) };
        var aide = new TextBlock
        {
            Text = "Iso schématique : choisis le symbole de chaque nature de pièce — un autre symbole ISO, "
                 + "ou une famille du projet (annotation générique, dessinée à la taille papier, ou composant "
                 + "de détail). Le texte recherché (famille : type, mots séparés par « | ») permet un symbole "
                 + "propre à certaines familles ; vide = toutes les pièces de la nature.\nPour redessiner un "
                 + "symbole ISO pour tout le projet : modifie le groupe de détails « ISO - Vanne », "
                 + "« ISO - Filtre »… Pour une seule pièce : sélectionne son symbole sur la vue et change "
                 + "son type de groupe.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            Foreground = Brushes.DimGray,
        };
        DockPanel.SetDock(aide, Dock.Top);
        panneau.Children.Add(aide);

        // Helper symbol names are excluded. The same filtered list supplies both the Nature
        // choices and the ISO source names.
        var noms = Symboles.Noms.Where(n => n != "Pente" && n != "Nord" && n != "Extremite"
            && n != "Suite" && n != "Soudure").ToList();
        // Sources start with an empty entry, then each remaining name prefixed with
        // Reglages.PrefixeIso, then the project families.
        var sources = new List<string> { "" }
            .Concat(noms.Select(n => Reglages.PrefixeIso + n))
            .Concat(_symbolesProjet)
            .ToList();
        // A saved source missing from the list is appended so the combo can still display and keep
        // it instead of showing a blank cell.
        foreach (var s in _r.Symboles ?? new List<ChoixSymbole>())
        {
            if (!string.IsNullOrEmpty(s.Source) && !sources.Contains(s.Source)) sources.Add(s.Source);
            _symboles.Add(new LigneSymbole { Motif = s.Motif, Nature = s.Nature, Source = s.Source });
        }
        var grille = new DataGrid
        {
            ItemsSource = _symboles, AutoGenerateColumns = false, CanUserAddRows = true,
            CanUserDeleteRows = true, HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = Brushes.White, RowHeaderWidth = 0,
        };
        // SelectedItemBinding writes the chosen string itself into the row, so Nature and Source
        // hold exactly the displayed text.
        grille.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Nature", Width = 110, ItemsSource = noms,
            SelectedItemBinding = new System.Windows.Data.Binding("Nature"),
        });
        grille.Columns.Add(new DataGridTextColumn
        {
            Header = "Texte recherché (optionnel)", Binding = new System.Windows.Data.Binding("Motif"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        grille.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Symbole", Width = 230, ItemsSource = sources,
            SelectedItemBinding = new System.Windows.Data.Binding("Source"),
        });
        panneau.Children.Add(grille);
        // The notice is inserted at index 1 so the grid stays the DockPanel's last child and keeps
        // filling the remaining space.
        if (_symbolesProjet.Count == 0)
        {
            var pasDeFamille = new TextBlock
            {
                Text = "Aucune famille d'annotation générique ni de composant de détail dans ce projet : "
                     + "charge-en une pour l'utiliser comme symbole.",
                Foreground = Brushes.DimGray, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            };
            DockPanel.SetDock(pasDeFamille, Dock.Bottom);
            panneau.Children.Insert(1, pasDeFamille);
        }

        // Rows with a blank Nature or Source are dropped, so picking the empty source removes the
        // row on save. Motif is trimmed and a null Motif becomes empty. Unlike the rules, an empty
        // grid does store an empty list.
        _lire.Add(() => _r.Symboles = _symboles.Where(l => !string.IsNullOrWhiteSpace(l.Nature)
                && !string.IsNullOrWhiteSpace(l.Source))
            .Select(l => new ChoixSymbole { Motif = (l.Motif ?? "").Trim(), Nature = l.Nature, Source = l.Source })
            .ToList());
        return panneau;
    }

    private UIElement PageRegles()
    {
        var panneau = new DockPanel { Margin = new Thickness(12) };
        var aide = new TextBlock
        {
            Text = "Accessoires non reconnus par leur type de pièce Revit : le texte est cherché dans "
                 + "« Famille : Type » (majuscules et accents ignorés), plusieurs mots séparés par « | ». "
                 + "La première règle qui correspond l'emporte.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), Foreground = Brushes.DimGray,
        };
        DockPanel.SetDock(aide, Dock.Top);
        panneau.Children.Add(aide);

        // Rows are copied in their stored order, and the reader rebuilds the list in grid order.
        foreach (var r in _r.Regles)
            _regles.Add(new LigneRegle { Motif = r.Motif, Nature = r.Nature });
        var grille = new DataGrid
        {
            ItemsSource = _regles, AutoGenerateColumns = false, CanUserAddRows = true,
            CanUserDeleteRows = true, HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = Brushes.White, RowHeaderWidth = 0,
        };
        grille.Columns.Add(new DataGridTextColumn
        {
            Header = "Texte recherché", Binding = new System.Windows.Data.Binding("Motif"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        // The choices come from the Nature enum names, with Tube and Extremite left out.
        grille.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Nature", Width = 150,
            ItemsSource = Enum.GetNames(typeof(Nature)).Where(n => n != "Tube" && n != "Extremite").ToList(),
            SelectedItemBinding = new System.Windows.Data.Binding("Nature"),
        });
        panneau.Children.Add(grille);

        _lire.Add(() =>
        {
            // Keeps only rows that have both a non-blank pattern and a non-blank nature, and trims
            // the pattern.
            var regles = _regles.Where(l => !string.IsNullOrWhiteSpace(l.Motif) && !string.IsNullOrWhiteSpace(l.Nature))
                .Select(l => new Regle(l.Motif.Trim(), l.Nature)).ToList();
            // An empty or all-blank grid leaves the previous rules in place instead of clearing
            // them.
            if (regles.Count > 0) _r.Regles = regles;
        });
        return panneau;
    }

    // ---------------------------------------------------------------------
    // Construction de widgets
    // ---------------------------------------------------------------------
    private static TabItem Onglet(string titre, UIElement contenu) =>
        new() { Header = titre, Content = new ScrollViewer { Content = contenu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };

    private static StackPanel Page() => new() { Margin = new Thickness(16, 8, 16, 16) };

    private static void Titre(Panel p, string t) =>
        p.Children.Add(new TextBlock
        {
            Text = t, FontWeight = FontWeights.SemiBold, FontSize = 14,
            Foreground = Bleu, Margin = new Thickness(0, 12, 0, 6)
        });

    private static void Aide(Panel p, string t) =>
        p.Children.Add(new TextBlock
        {
            Text = t, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 8, 0, 0), FontSize = 12
        });

    /// <summary>
    /// Builds a two-column row: the label wraps in the star column and the control gets a fixed
    /// 170-unit column, so controls line up down a page.
    /// </summary>
    private static Grid Ligne(Panel p, string libelle, UIElement controle)
    {
        var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        g.Children.Add(new TextBlock
        {
            Text = libelle, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 10, 0)
        });
        Grid.SetColumn(controle, 1);
        g.Children.Add(controle);
        p.Children.Add(g);
        return g;
    }

    /// <summary>
    /// Displays with the French decimal comma and at most three decimals: 2.5 shows as 2,5 and
    /// 0.12345 as 0,123.
    /// </summary>
    private static string Fr(double v) => v.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));

    /// <summary>
    /// Accepts both comma and dot by turning commas into dots and parsing invariantly, so 1,5 and
    /// 1.5 both give 1.5. Text with a thousands separator, such as 1 000, fails and returns false.
    /// </summary>
    private static bool Lire(string? s, out double v) =>
        double.TryParse((s ?? "").Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);

    private void Nombre(Panel p, string libelle, Func<double> get, Action<double> set)
    {
        var t = new TextBox { Text = Fr(get()), Padding = new Thickness(4, 2, 4, 2) };
        Ligne(p, libelle, t);
        // Unparseable text is ignored: the setting keeps its previous value and no error is shown.
        _lire.Add(() => { if (Lire(t.Text, out var v)) set(v); });
    }

    private void Entier(Panel p, string libelle, Func<int> get, Action<int> set)
    {
        var t = new TextBox { Text = get().ToString(), Padding = new Thickness(4, 2, 4, 2) };
        Ligne(p, libelle, t);
        // The text is parsed as a double and then rounded, so 12,6 stores 13. Math.Round rounds
        // midpoints to even, so 2,5 stores 2.
        _lire.Add(() => { if (Lire(t.Text, out var v)) set((int)Math.Round(v)); });
    }

    private void Texte(Panel p, string libelle, Func<string> get, Action<string> set)
    {
        var t = new TextBox { Text = get(), Padding = new Thickness(4, 2, 4, 2) };
        Ligne(p, libelle, t);
        // The raw text is passed on untouched; any validation belongs to the setter lambda, as
        // with FormatDN.
        _lire.Add(() => set(t.Text));
    }

    private void Case(Panel p, string libelle, Func<bool> get, Action<bool> set)
    {
        var c = new CheckBox { IsChecked = get(), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        Ligne(p, libelle, c);
        // An indeterminate (null) state counts as false.
        _lire.Add(() => set(c.IsChecked == true));
    }

    private void Choix(Panel p, string libelle, string[] valeurs, string[] libelles, Func<string> get, Action<string> set)
    {
        var c = new ComboBox { ItemsSource = libelles };
        // An unknown stored value gives IndexOf -1, which Math.Max turns into the first entry, so
        // it is rewritten as valeurs[0] on save.
        c.SelectedIndex = Math.Max(0, Array.IndexOf(valeurs, get()));
        Ligne(p, libelle, c);
        _lire.Add(() => { if (c.SelectedIndex >= 0) set(valeurs[c.SelectedIndex]); });
    }

    /// <summary>Pastille de couleur + code hexa + bouton « Choisir… » (sélecteur Windows).</summary>
    private void Couleur(Panel p, string libelle, Func<string> get, Action<string> set)
    {
        // valeur is captured by both the button handler and the reader. The dialog updates it, and
        // _r receives it only when Enregistrer runs.
        var valeur = get();
        var pastille = new Border
        {
            Width = 28, Height = 20, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
            Background = Pinceau(valeur), Margin = new Thickness(0, 0, 8, 0),
        };
        // Only the display is upper-cased here; the stored value keeps its original case unless a
        // new color is picked.
        var code = new TextBlock { Text = valeur.ToUpperInvariant(), VerticalAlignment = VerticalAlignment.Center, Width = 70 };
        var bouton = new Button { Content = "Choisir…", Padding = new Thickness(8, 1, 8, 1) };
        bouton.Click += (_, _) =>
        {
            using var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true };
            // Seeds the dialog with the current color; an unparseable value seeds black through
            // Pinceau.
            var c = Pinceau(valeur).Color;
            dlg.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            // Formats as #RRGGBB with two hex digits per channel, so R=255, G=128, B=0 gives
            // #FF8000; no alpha is kept.
            valeur = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
            pastille.Background = Pinceau(valeur);
            code.Text = valeur;
        };
        var controle = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        controle.Children.Add(pastille);
        controle.Children.Add(code);
        controle.Children.Add(bouton);
        Ligne(p, libelle, controle);
        _lire.Add(() => set(valeur));
    }

    private static SolidColorBrush Pinceau(string hex)
    {
        // Any string ColorConverter cannot parse falls back to black instead of throwing.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!); }
        catch { return new SolidColorBrush(Colors.Black); }
    }

    private Button Bouton(string texte, bool principal)
    {
        var b = new Button
        {
            Content = texte, MinWidth = 120, Height = 32,
            Margin = new Thickness(6, 8, 0, 0), Padding = new Thickness(10, 0, 10, 0)
        };
        // IsDefault lets the Enter key trigger the main button, which runs Enregistrer.
        if (principal) { b.Background = Bleu; b.Foreground = Brushes.White; b.IsDefault = true; }
        return b;
    }

    /// <summary>Reprend les valeurs des champs, enregistre les réglages et ferme la fenêtre.</summary>
    private void Enregistrer()
    {
        // Writes every control back into _r in registration order before persisting.
        foreach (var a in _lire) a();
        // If saving throws, the window stays open and Enregistre stays false, but _r already holds
        // the new values in memory.
        try { _r.Enregistrer(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Enregistrement impossible : " + ex.Message, Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        Enregistre = true;
        Close();
    }
}
