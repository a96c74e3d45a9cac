/*
 * Builds a licence window in code and shows the licence state. The window never decides that state
 * itself: the four delegates passed to the constructor supply it. Each button calls one of those
 * delegates and passes the resulting DecisionLicence, with a feedback string, to Afficher.
 * Afficher rewrites the three shared text blocks: the status headline, its detail and the feedback
 * line. The constructor creates all three blocks before its final Afficher call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using IsoTuyauterie.Coeur;

namespace IsoTuyauterie.Ui
{
    /// <summary>
    /// Fenêtre de gestion de la licence : état d'abonnement,
    /// vérification Autodesk, activation d'une clé.
    /// </summary>
    public class FenetreLicence : Window
    {
        /// <summary>
        /// Status headline, whose text and colour are set only by Afficher from the decision's
        /// Mode.
        /// </summary>
        private readonly TextBlock _etat;
        private readonly TextBlock _detail;
        /// <summary>
        /// Feedback line under the key controls, holding the string returned by the last action; it
        /// starts empty.
        /// </summary>
        private readonly TextBlock _retour;
        /// <summary>
        /// Supplies the current decision, read at startup and again after each activation or
        /// release.
        /// </summary>
        private readonly Func<DecisionLicence> _etatActuel;
        private readonly Func<DecisionLicence> _verifierAppStore;
        /// <summary>
        /// Takes the typed key and returns a message that is shown as feedback.
        /// </summary>
        private readonly Func<string, string> _activer;
        private readonly Func<string> _desactiver;

        /// <summary>
        /// Shared by every instance, so each window uses the same four colours.
        /// </summary>
        private static readonly Brush Bleu = new SolidColorBrush(Color.FromRgb(0x1F, 0x4E, 0x79));
        private static readonly Brush Vert = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
        private static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(0xE0, 0x7B, 0x00));
        private static readonly Brush Rouge = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));

        public FenetreLicence(
            Func<DecisionLicence> etatActuel,
            Func<DecisionLicence> verifierAppStore,
            Func<string, string> activer,
            Func<string> desactiver,
            string urlAppStore,
            string urlAchat,
            string version)
        {
            _etatActuel = etatActuel;
            _verifierAppStore = verifierAppStore;
            _activer = activer;
            _desactiver = desactiver;

            Title = "Isométriques — licence";
            Width = 560;
            // Width is fixed while height follows the content, so wrapped text in the detail or
            // feedback line makes the window taller.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Background = new SolidColorBrush(Color.FromRgb(0xF5, 0xF6, 0xF8));

            var panneau = new StackPanel { Margin = new Thickness(18) };

            panneau.Children.Add(new TextBlock
            {
                Text = "Isométriques tuyauterie pour Revit",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = Bleu
            });
            panneau.Children.Add(new TextBlock
            {
                Text = "version " + version,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Bloc état
            var bloc = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xE1, 0xE6)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(4)
            };
            var etatPanel = new StackPanel();
            _etat = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold };
            _detail = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 4, 0, 0)
            };
            etatPanel.Children.Add(_etat);
            etatPanel.Children.Add(_detail);
            bloc.Child = etatPanel;
            panneau.Children.Add(bloc);

            // Autodesk App Store
            Titre(panneau, "Abonnement via l'Autodesk App Store");
            panneau.Children.Add(new TextBlock
            {
                Text = "Connecte-toi à ton compte Autodesk dans Revit (en haut à droite), puis vérifie.",
                TextWrapping = TextWrapping.Wrap
            });
            var ligne1 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var btnVerif = Bouton("Vérifier mon abonnement", true);
            // The App Store check returns its own decision, which replaces the displayed state,
            // and a fixed confirmation is shown as feedback.
            btnVerif.Click += (s, e) => Afficher(_verifierAppStore(), "Vérification App Store effectuée.");
            ligne1.Children.Add(btnVerif);
            // Each link appears only when its URL is non-blank. A blank value drops the link from
            // the row.
            if (!string.IsNullOrWhiteSpace(urlAppStore))
                ligne1.Children.Add(Lien("S'abonner sur l'App Store", urlAppStore));
            panneau.Children.Add(ligne1);

            // Clé
            Titre(panneau, "Clé de licence (achat direct)");
            var zoneCle = new TextBox { Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 0, 6) };
            panneau.Children.Add(zoneCle);
            var ligne2 = new StackPanel { Orientation = Orientation.Horizontal };
            var btnActiver = Bouton("Activer sur ce poste", true);
            // The key text goes to _activer exactly as typed. The string that _activer returns
            // becomes the feedback line.
            btnActiver.Click += (s, e) => Afficher(_etatActuel(), _activer(zoneCle.Text));
            var btnLiberer = Bouton("Libérer ce poste", false);
            btnLiberer.Click += (s, e) =>
            {
                // Any answer other than Yes returns before _desactiver is called, so the state and
                // feedback stay unchanged.
                if (MessageBox.Show(this, "Libérer ce poste ? La clé pourra être activée sur un autre ordinateur.",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                Afficher(_etatActuel(), _desactiver());
            };
            ligne2.Children.Add(btnActiver);
            ligne2.Children.Add(btnLiberer);
            if (!string.IsNullOrWhiteSpace(urlAchat))
                ligne2.Children.Add(Lien("Acheter un abonnement", urlAchat));
            panneau.Children.Add(ligne2);

            // Created after every button, but the buttons' handlers read this field only on click.
            // This comes after the constructor has assigned it.
            _retour = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontWeight = FontWeights.SemiBold };
            panneau.Children.Add(_retour);

            var fermer = new Button
            {
                Content = "Fermer",
                MinWidth = 110,
                Height = 30,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
                IsCancel = true
            };
            fermer.Click += (s, e) => Close();
            panneau.Children.Add(fermer);

            Content = panneau;
            // Must stay after _retour is assigned, because Afficher writes to all three text
            // blocks.
            Afficher(_etatActuel(), "");
        }

        /// <summary>Rafraîchit l'affichage de l'état de licence.</summary>
        private void Afficher(DecisionLicence d, string retour)
        {
            // Only four modes get their own label. Expiree and any other mode fall to the red
            // inactive label.
            switch (d.Mode)
            {
                case ModeLicence.AppStore:
                    _etat.Text = "✔ Abonnement Autodesk App Store actif";
                    _etat.Foreground = Vert;
                    break;
                case ModeLicence.Directe:
                    _etat.Text = "✔ Abonnement actif";
                    _etat.Foreground = Vert;
                    break;
                case ModeLicence.Essai:
                    _etat.Text = $"Essai gratuit — {d.JoursRestants} jour(s) restant(s)";
                    // Seven days or fewer turns the trial label orange. For example, 7 remaining
                    // gives orange and 8 gives blue.
                    _etat.Foreground = d.JoursRestants <= 7 ? Orange : Bleu;
                    break;
                case ModeLicence.NonConfiguree:
                    _etat.Text = "Licence non configurée (version de développement)";
                    _etat.Foreground = Bleu;
                    break;
                default:
                    _etat.Text = "✖ Licence inactive";
                    _etat.Foreground = Rouge;
                    break;
            }
            // The extra sentence about existing isos is added only for Expiree. Other modes show
            // the decision's Message alone.
            _detail.Text = d.Message + (d.Mode == ModeLicence.Expiree
                ? "\nLes isos déjà créées restent dans tes projets ; pour en générer de nouvelles, abonne-toi ou active ta clé."
                : "");
            // A null feedback string is shown as empty, so the previous feedback is always
            // cleared.
            _retour.Text = retour ?? "";
        }

        private static void Titre(Panel p, string t)
        {
            // The 16-unit top margin separates each section from the controls above it.
            p.Children.Add(new TextBlock
            {
                Text = t,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = Bleu,
                Margin = new Thickness(0, 16, 0, 4)
            });
        }

        private static Button Bouton(string texte, bool principal)
        {
            var b = new Button
            {
                Content = texte,
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Primary buttons get the blue background with white text. Secondary ones keep the
            // default style. The right margin of 8 spaces the buttons in a row.
            if (principal)
            {
                b.Background = Bleu;
                b.Foreground = Brushes.White;
            }
            return b;
        }

        private static TextBlock Lien(string texte, string url)
        {
            // new Uri needs an absolute URI, so a non-blank relative or malformed string throws
            // here while the window is being built.
            var lien = new Hyperlink(new Run(texte)) { NavigateUri = new Uri(url) };
            // A hyperlink hosted in a plain Window does not navigate by itself. This handler opens
            // the address through the shell so the default browser handles it.
            lien.RequestNavigate += (s, e) =>
            {
                try
                {
                    // UseShellExecute is needed to open a URL rather than start an executable, and
                    // any launch failure is dropped, so the window stays open.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                    { UseShellExecute = true });
                }
                catch { }
            };
            // The hyperlink is wrapped in a TextBlock so it can sit in the horizontal button row,
            // vertically centred and offset from the button before it.
            return new TextBlock(lien)
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
        }
    }
}
