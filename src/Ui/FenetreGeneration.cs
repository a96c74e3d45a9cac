/*
 * A WPF dialog, built entirely in code, that asks where a generated isometric drawing should go: a
 * new sheet built from a title block and name templates, an existing sheet, or no sheet. It also
 * asks which schedule templates to use and, in 3D mode, the scale and view orientations. The
 * constructor fills every control from the Reglages object and wires Maj so that enabled states
 * and the name preview follow the radio choice and text edits. Générer runs Valider, which writes
 * the choices back into that same Reglages, tries to save it, sets Valide and closes. Annuler or
 * Esc closes with Valide left false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IsoTuyauterie.Coeur;

namespace IsoTuyauterie.Ui
{
    /// <summary>
    /// Choix de la feuille de destination pour « Iso 3D » ou « Iso schématique ».
    /// </summary>
    public class FenetreGeneration : Window
    {
        /// <summary>
        /// Shared by the section headings and the Générer button background.
        /// </summary>
        private static readonly Brush Bleu = new SolidColorBrush(Color.FromRgb(0x1F, 0x4E, 0x79));

        /// <summary>True si l'utilisateur a cliqué Générer (sinon, annulé).</summary>
        public bool Valide { get; private set; }

        /// <summary>Feuille choisie dans un projet existant (-1 si nouvelle ou aucune feuille).</summary>
        public int FeuilleChoisie => _existante.IsChecked == true ? _feuille.SelectedIndex : -1;

        /// <summary>
        /// Read for the initial values and changed in place by Valider, so the caller sees the new
        /// choices through its own instance.
        /// </summary>
        private readonly Reglages _r;
        /// <summary>
        /// Substituted for {nom} in the sheet name preview.
        /// </summary>
        private readonly string _assemblage;
        /// <summary>
        /// All three share GroupName "f", so checking one unchecks the others.
        /// </summary>
        private readonly RadioButton _nouvelle, _existante, _aucune;
        /// <summary>
        /// _echelle, _orientation and _orientation2 stay null when vue3D is false; Valider tests
        /// _echelle for null to skip the 3D settings.
        /// </summary>
        private readonly ComboBox _cartouche, _feuille, _echelle, _orientation, _orientation2;
        private readonly TextBox _numero, _nom;
        private readonly TextBlock _apercu;
        private readonly CheckBox _nomenclatures;
        private readonly CheckBox _seconde;
        private readonly CheckBox _vueAssemblage;
        /// <summary>
        /// Scale denominators, where 0 means automatic; the scale combo index equals the index in
        /// this list, so a saved Echelle3D of 50 selects index 10 and displays "1:50".
        /// </summary>
        private readonly List<int> _echelles = new List<int> { 0, 1, 2, 5, 10, 15, 20, 25, 30, 40, 50, 75, 100 };

        private readonly ComboBox _gabaritNom, _gabaritDebit, _gabaritSoudures;
        /// <summary>
        /// "Aucun" sits at index 0, followed by the project templates; index 0 is saved as an empty
        /// string.
        /// </summary>
        private readonly List<string> _gabarits;

        /// <summary>
        /// cartouches and feuilles are bound directly as combo sources; gabarits may be null.
        /// </summary>
        public FenetreGeneration(Reglages r, IList<string> cartouches, IList<string> feuilles,
                                 string assemblage, int nbAssemblages, bool vue3D,
                                 IList<string> gabarits = null, string titre = null)
        {
            _r = r;
            _assemblage = assemblage;

            // An explicit titre replaces the title built from the mode.
            Title = titre ?? (vue3D ? "Iso 3D — feuille et vue" : "Iso schématique — feuille");
            // Width is fixed and the height follows the content.
            Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
            Background = new SolidColorBrush(Color.FromRgb(245, 246, 248));

            var panneau = new StackPanel { Margin = new Thickness(16) };
            panneau.Children.Add(new TextBlock
            {
                Text = nbAssemblages > 1 ? $"{nbAssemblages} assemblages (aperçu pour « {assemblage} »)"
                                         : $"Assemblage « {assemblage} »",
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6)
            });

            Titre(panneau, "Feuille");
            _nouvelle = new RadioButton { Content = "Nouvelle feuille", GroupName = "f", Margin = new Thickness(0, 2, 0, 2) };
            // Disabled when the project has no sheets, so it cannot be chosen.
            _existante = new RadioButton { Content = "Feuille existante", GroupName = "f", Margin = new Thickness(0, 2, 0, 2), IsEnabled = feuilles.Count > 0 };
            _aucune = new RadioButton { Content = "Pas de feuille (je place la vue moi-même)", GroupName = "f", Margin = new Thickness(0, 2, 0, 2) };
            // The other two radios are added later, so each option's own controls appear directly
            // beneath it.
            panneau.Children.Add(_nouvelle);

            var blocNouvelle = new StackPanel { Margin = new Thickness(22, 2, 0, 6) };
            _cartouche = new ComboBox { ItemsSource = cartouches, IsEnabled = cartouches.Count > 0 };
            _cartouche.SelectedIndex = System.Math.Max(0, IndexCartouche(cartouches, r.Cartouche));
            Ligne(blocNouvelle, "Cartouche (type)", _cartouche);
            _numero = new TextBox { Text = r.ModeleNumero, Padding = new Thickness(4, 2, 4, 2) };
            Ligne(blocNouvelle, "Numéro", _numero);
            _nom = new TextBox { Text = r.ModeleNomFeuille, Padding = new Thickness(4, 2, 4, 2) };
            Ligne(blocNouvelle, "Nom", _nom);
            _apercu = new TextBlock { Foreground = Brushes.DimGray, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
            blocNouvelle.Children.Add(_apercu);
            panneau.Children.Add(blocNouvelle);

            panneau.Children.Add(_existante);
            _feuille = new ComboBox { ItemsSource = feuilles, Margin = new Thickness(22, 2, 0, 6) };
            // With no sheets, -1 leaves the combo empty.
            _feuille.SelectedIndex = feuilles.Count > 0 ? 0 : -1;
            panneau.Children.Add(_feuille);

            panneau.Children.Add(_aucune);

            _nomenclatures = new CheckBox
            {
                Content = "Poser aussi les nomenclatures de l'assemblage sur la feuille",
                IsChecked = r.PlacerNomenclatures,
                Margin = new Thickness(0, 8, 0, 0)
            };
            panneau.Children.Add(_nomenclatures);

            Titre(panneau, "Nomenclatures");
            _gabarits = new List<string> { "Aucun" };
            _gabarits.AddRange(gabarits ?? new List<string>());
            // IndexOf returns -1 for a saved template that no longer exists, and Max turns that
            // into "Aucun".
            _gabaritNom = new ComboBox { ItemsSource = _gabarits, SelectedIndex = System.Math.Max(0, _gabarits.IndexOf(r.GabaritNomenclature ?? "")) };
            Ligne(panneau, "Gabarit nomenclature", _gabaritNom);
            _gabaritDebit = new ComboBox { ItemsSource = _gabarits, SelectedIndex = System.Math.Max(0, _gabarits.IndexOf(r.GabaritDebit ?? "")) };
            Ligne(panneau, "Gabarit débit des tubes", _gabaritDebit);
            _gabaritSoudures = new ComboBox { ItemsSource = _gabarits, SelectedIndex = System.Math.Max(0, _gabarits.IndexOf(r.GabaritSoudures ?? "")) };
            Ligne(panneau, "Gabarit repérage des soudures", _gabaritSoudures);
            // A count of 1 means the list holds only "Aucun".
            if (_gabarits.Count == 1)
                panneau.Children.Add(new TextBlock { Text = "Aucun gabarit de nomenclature dans ce projet.", Foreground = Brushes.DimGray, FontSize = 12 });
            else
                panneau.Children.Add(new TextBlock
                {
                    Text = "Un gabarit qui pilote aussi les champs, filtres ou tri remplace les colonnes ISO ; " +
                           "pour ne reprendre que l'apparence, décoche ces catégories dans le gabarit.",
                    Foreground = Brushes.DimGray, FontSize = 12, TextWrapping = TextWrapping.Wrap
                });

            // Restores the saved mode; "Existante" falls back to a new sheet when there are no
            // sheets, and any other value means a new sheet. These assignments run before the
            // Checked handlers are attached.
            switch (r.ModeFeuille)
            {
                case "Existante":
                    if (feuilles.Count > 0) _existante.IsChecked = true; else _nouvelle.IsChecked = true;
                    break;
                case "Aucune": _aucune.IsChecked = true; break;
                default: _nouvelle.IsChecked = true; break;
            }

            // Activer les champs selon le choix ; remplir l'aperçu du nom.
            void Maj()
            {
                // Only the new-sheet block is editable when "Nouvelle feuille" is chosen.
                blocNouvelle.IsEnabled = _nouvelle.IsChecked == true;
                _feuille.IsEnabled = _existante.IsChecked == true;
                // Placing schedules makes no sense without a sheet, so the box is greyed out.
                _nomenclatures.IsEnabled = _aucune.IsChecked != true;
                // The doubled braces print a literal {nom}; with number "ISO-{nom}" and assembly
                // "A12", the preview shows "ISO-A12".
                _apercu.Text = $"→ feuille « {Remplir(_numero.Text)} » — « {Remplir(_nom.Text)} »   ({{nom}} = nom de l'assemblage)";
            }
            // Checked alone is enough: within the group, the newly checked button always raises
            // Checked.
            foreach (var rb in new[] { _nouvelle, _existante, _aucune })
                rb.Checked += (s, e) => Maj();
            _numero.TextChanged += (s, e) => Maj();
            _nom.TextChanged += (s, e) => Maj();

            // Vue 3D : échelle et orientation.
            if (vue3D)
            {
                Titre(panneau, "Vue 3D");
                _echelle = new ComboBox
                {
                    ItemsSource = _echelles.Select(e => e == 0 ? "Automatique (tient sur un A3)" : $"1:{e}").ToList()
                };
                // A saved scale that is not in the list falls back to 1:20, at index 6.
                var i = _echelles.IndexOf(r.Echelle3D);
                _echelle.SelectedIndex = i >= 0 ? i : _echelles.IndexOf(20);
                Ligne(panneau, "Échelle", _echelle);

                var orients = new List<string> { "Automatique (le moins de croisements)" };
                orients.AddRange(Iso.Orientations.Select(o => "Vue " + o));
                _orientation = new ComboBox { ItemsSource = orients };
                // Index 0 is the automatic entry, so a stored Orientation of -1 means automatic
                // and n maps to n+1; Valider subtracts 1 again.
                _orientation.SelectedIndex = r.Orientation + 1;
                Ligne(panneau, "Orientation", _orientation);

                // Vue 3D orthogonale de l'ensemble de l'assemblage (de face, etc.)
                // plutôt que de l'assemblage isolé dans la vue 3D du projet.
                _vueAssemblage = new CheckBox
                {
                    Content = "Vue 3D orthogonale de l'assemblage (sinon vue 3D du projet isolée)",
                    IsChecked = r.VueAssemblage,
                    Margin = new Thickness(0, 6, 0, 2)
                };
                panneau.Children.Add(_vueAssemblage);

                _seconde = new CheckBox
                {
                    Content = "Ajouter une 2e vue 3D avec une autre orientation",
                    IsChecked = r.SecondeVue,
                    Margin = new Thickness(0, 6, 0, 2)
                };
                panneau.Children.Add(_seconde);
                var orients2 = new List<string> { "Opposée à la première" };
                orients2.AddRange(Iso.Orientations.Select(o => "Vue " + o));
                _orientation2 = new ComboBox { ItemsSource = orients2 };
                // Same one-position offset: a stored -1 selects "Opposée à la première".
                _orientation2.SelectedIndex = r.OrientationSeconde + 1;
                var ligne2 = Ligne(panneau, "Orientation de la 2e vue", _orientation2);
                // Enables the whole label-and-combo row; it is called once here to set the initial
                // state.
                void MajSeconde() => ligne2.IsEnabled = _seconde.IsChecked == true;
                _seconde.Checked += (s, e) => MajSeconde();
                _seconde.Unchecked += (s, e) => MajSeconde();
                MajSeconde();
            }

            var boutons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // IsCancel lets Esc close the window without setting Valide.
            var annuler = new Button { Content = "Annuler", MinWidth = 110, Height = 32, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            // IsDefault lets Enter trigger Valider.
            var generer = new Button { Content = "Générer", MinWidth = 130, Height = 32, Background = Bleu, Foreground = Brushes.White, IsDefault = true };
            annuler.Click += (s, e) => Close();
            // The title block list is passed so Valider can turn the selected index back into a
            // name.
            generer.Click += (s, e) => Valider(cartouches);
            boutons.Children.Add(annuler); boutons.Children.Add(generer);
            panneau.Children.Add(boutons);

            Content = panneau;
            // Run once after all wiring, because the checks made by the switch earlier did not
            // raise Maj.
            Maj();
        }

        /// <summary>
        /// Null counts as empty; every {nom} is replaced and the result is trimmed.
        /// </summary>
        private string Remplir(string modele) =>
            (modele ?? "").Replace("{nom}", _assemblage).Trim();

        /// <summary>
        /// Matching order: exact case-sensitive match, then a case-insensitive substring, then
        /// index 0. With choix "A3" and the list ["A1 Paysage", "Cartouche A3"], there is no exact
        /// match and the substring finds index 1.
        /// </summary>
        private static int IndexCartouche(IList<string> cartouches, string choix)
        {
            // Mémorisé, puis un nom qui le contient, puis le premier venu.
            for (int i = 0; i < cartouches.Count; i++)
                if (cartouches[i] == choix) return i;
            for (int i = 0; i < cartouches.Count; i++)
                if (!string.IsNullOrEmpty(choix) && cartouches[i].IndexOf(choix, System.StringComparison.OrdinalIgnoreCase) >= 0) return i;
            return 0;
        }

        private void Valider(IList<string> cartouches)
        {
            // If no radio is checked, the mode is saved as "Nouvelle".
            _r.ModeFeuille = _existante.IsChecked == true ? "Existante" :
                             _aucune.IsChecked == true ? "Aucune" : "Nouvelle";
            // The bounds check keeps the previous Cartouche when nothing valid is selected, for
            // example when the list is empty.
            if (_cartouche.SelectedIndex >= 0 && _cartouche.SelectedIndex < cartouches.Count)
                _r.Cartouche = cartouches[_cartouche.SelectedIndex];
            // Blank fields fall back to the default templates instead of saving an empty name.
            _r.ModeleNumero = string.IsNullOrWhiteSpace(_numero.Text) ? "ISO-{nom}" : _numero.Text.Trim();
            _r.ModeleNomFeuille = string.IsNullOrWhiteSpace(_nom.Text) ? "{nom}" : _nom.Text.Trim();
            _r.PlacerNomenclatures = _nomenclatures.IsChecked == true;
            // Index 0 ("Aucun") is saved as "", and the same rule applies to all three templates.
            _r.GabaritNomenclature = _gabaritNom.SelectedIndex > 0 ? _gabarits[_gabaritNom.SelectedIndex] : "";
            _r.GabaritDebit = _gabaritDebit.SelectedIndex > 0 ? _gabarits[_gabaritDebit.SelectedIndex] : "";
            _r.GabaritSoudures = _gabaritSoudures.SelectedIndex > 0 ? _gabarits[_gabaritSoudures.SelectedIndex] : "";
            // These controls exist only in 3D mode.
            if (_echelle != null)
            {
                // Max maps a missing selection (-1) to index 0, the automatic scale.
                _r.Echelle3D = _echelles[System.Math.Max(0, _echelle.SelectedIndex)];
                _r.Orientation = _orientation.SelectedIndex - 1;
                _r.SecondeVue = _seconde.IsChecked == true;
                _r.VueAssemblage = _vueAssemblage.IsChecked == true;
                _r.OrientationSeconde = _orientation2.SelectedIndex - 1;
            }
            // A save failure is ignored; the in-memory settings are still updated and the dialog
            // still validates.
            try { _r.Enregistrer(); } catch { }
            Valide = true;
            Close();
        }

        /// <summary>
        /// Adds a blue section heading with space above it.
        /// </summary>
        private static void Titre(Panel p, string t) =>
            p.Children.Add(new TextBlock
            {
                Text = t,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = Bleu,
                Margin = new Thickness(0, 12, 0, 4),
            });

        /// <summary>
        /// Builds a row with a 150-pixel label column and a control that fills the rest, then
        /// returns the grid so the caller can enable or disable the whole row.
        /// </summary>
        private static Grid Ligne(Panel p, string libelle, UIElement controle)
        {
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(new TextBlock { Text = libelle, VerticalAlignment = VerticalAlignment.Center });
            // The column is set on the control before it is added to the grid.
            Grid.SetColumn(controle, 1);
            g.Children.Add(controle);
            p.Children.Add(g);
            return g;
        }
    }
}
