/*
 * Builds a WPF dialog in code that lists rows, each with a check box, and lets the user check all
 * rows, none, or only the rows without an iso before closing it. The caller passes the rows, shows
 * the window, and reads Valide, Designer and Choisis after it closes. Only the validate button
 * fills Choisis, with the Cle of each checked row in list order, and sets Valide. Any other way of
 * closing leaves Valide false and Choisis empty, and the optional designate button sets Designer
 * instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IsoTuyauterie.Ui
{
    /// <summary>
    /// Liste à cocher des assemblages (ou des isos) à traiter.
    /// </summary>
    public class FenetreAssemblages : Window
    {
        private static readonly Brush Bleu = new SolidColorBrush(Color.FromRgb(0x1F, 0x4E, 0x79));

        /// <summary>Une ligne de la liste : Cle est rendue telle quelle dans Choisis.</summary>
        public class Ligne
        {
            public string Nom = "";
            /// <summary>
            /// AUneIso controls the grey suffix after the name, the initial check when
            /// cocherLesPasEncore is set, and which rows the third selection button checks.
            /// </summary>
            public bool AUneIso;
            /// <summary>
            /// The window never reads Cle; it only copies it into Choisis, so a null Cle shows up
            /// there as a null entry.
            /// </summary>
            public object Cle;
        }

        /// <summary>True si l'utilisateur a validé (sinon, annulé ou désigné).</summary>
        public bool Valide { get; private set; }

        /// <summary>True si l'utilisateur préfère désigner les assemblages dans le modèle.</summary>
        public bool Designer { get; private set; }

        /// <summary>Les Cle des lignes cochées.</summary>
        public List<object> Choisis { get; } = new List<object>();

        /// <summary>
        /// vue3D only picks the default title when titre is null, and stLibelleFaite is shown in
        /// parentheses after rows that already have an iso, for example "(iso déjà faite)".
        /// </summary>
        public FenetreAssemblages(IList<Ligne> lignes, bool vue3D = true, bool cocherLesPasEncore = false,
                                  string titre = null, string intro = null, string stLibelleFaite = "iso déjà faite",
                                  string btPasEncore = "Sans iso seulement", bool avecDesigner = true,
                                  string libelleValider = "Générer")
        {
            Title = titre ?? (vue3D ? "Iso 3D — assemblages" : "Iso schématique — assemblages");
            Width = 480; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
            Background = new SolidColorBrush(Color.FromRgb(245, 246, 248));

            var panneau = new StackPanel { Margin = new Thickness(16) };
            panneau.Children.Add(new TextBlock
            {
                Text = intro ?? "Coche les assemblages à mettre en isométrique",
                FontWeight = FontWeights.SemiBold, Foreground = Bleu, Margin = new Thickness(0, 0, 0, 8)
            });

            var cases = new List<(CheckBox Case, Ligne Ligne)>();
            var liste = new StackPanel();
            foreach (var l in lignes)
            {
                // A row starts checked only when cocherLesPasEncore is true and the row has no
                // iso, so a row with AUneIso true always starts unchecked.
                var c = new CheckBox { IsChecked = cocherLesPasEncore && !l.AUneIso, VerticalAlignment = VerticalAlignment.Center };
                var rangee = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                rangee.Children.Add(c);
                rangee.Children.Add(new TextBlock { Text = l.Nom, Margin = new Thickness(6, 0, 0, 0) });
                if (l.AUneIso)
                    rangee.Children.Add(new TextBlock { Text = "(" + stLibelleFaite + ")", Foreground = Brushes.DimGray, Margin = new Thickness(8, 0, 0, 0) });
                liste.Children.Add(rangee);
                // Each box is kept paired with its row, so the selection buttons and validation
                // read the row back without walking the visual tree.
                cases.Add((c, l));
            }
            // With the window sized to its content, the height cap makes a long list scroll
            // instead of growing the window past 420 pixels of rows.
            panneau.Children.Add(new ScrollViewer { Content = liste, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            var selection = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            // Sets every box from a predicate on its row, which overwrites any checks the user
            // made by hand.
            void Cocher(System.Func<Ligne, bool> choix) { foreach (var (c, l) in cases) c.IsChecked = choix(l); }
            selection.Children.Add(Bouton("Tout", (s, e) => Cocher(l => true)));
            selection.Children.Add(Bouton("Aucun", (s, e) => Cocher(l => false)));
            selection.Children.Add(Bouton(btPasEncore, (s, e) => Cocher(l => !l.AUneIso)));
            panneau.Children.Add(selection);

            var boutons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            if (avecDesigner)
                boutons.Children.Add(Bouton("Désigner dans le modèle…", (s, e) => { Designer = true; Close(); }));
            var annuler = Bouton("Annuler", (s, e) => Close());
            // IsCancel makes Escape click this button. Closing from the title bar has the same
            // effect: Valide stays false.
            annuler.IsCancel = true;
            boutons.Children.Add(annuler);
            var valider = Bouton(libelleValider, (s, e) =>
            {
                // IsChecked is a bool?, so comparing it with true counts a null state as
                // unchecked. The keys are added in the order of lignes.
                Choisis.AddRange(cases.Where(x => x.Case.IsChecked == true).Select(x => x.Ligne.Cle));
                Valide = true;
                Close();
            });
            // IsDefault makes Enter click this button, so Enter validates the current checks.
            valider.Background = Bleu; valider.Foreground = Brushes.White; valider.IsDefault = true;
            boutons.Children.Add(valider);
            panneau.Children.Add(boutons);

            Content = panneau;
        }

        private static Button Bouton(string texte, RoutedEventHandler clic)
        {
            // The right margin spaces out the buttons inside the horizontal panels. The first
            // button is added with the same margin.
            var b = new Button { Content = texte, MinWidth = 90, Height = 30, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 8, 0) };
            b.Click += clic;
            return b;
        }
    }
}
