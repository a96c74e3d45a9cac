using System;
using System.Collections.Generic;
using System.Linq;

namespace IsoTuyauterie.Coeur
{
    /// <summary>
    /// La logique : orientation, nature, alignement, angle, pente, terminaisons.
    /// Aucun dessin ni appel à Revit ici.
    /// </summary>
    public class Analyse
    {
        public readonly List<Noeud> Noeuds = new();
        public readonly List<Arete> Aretes = new();
        public readonly List<string> Alertes = new();

        /// <summary>Rotation appliquée à tout le modèle pour le rendre isométrique.</summary>
        public double Rotation;

        public Reseau Reseau;
        public Reglages Reglages;

        private readonly Dictionary<long, Composant> _comp = new();
        private readonly Dictionary<long, Noeud> _noeudDe = new();

        public readonly List<Soudure> Soudures = new();
        public readonly List<Noeud> Poses = new();
        private readonly Dictionary<long, long> _piquages = new();  // piquage -> tube porteur

        #region Nature d'une pièce (d'après ses connecteurs et sa catégorie)

        public static Nature Classer(Composant c, Reglages r)
        {
            if (c.EstTube) return Nature.Tube;

            // D'abord : d'après le type de pièce du raccord (pas son nom commercial).
            var tp = c.TypePiece ?? "";
            // Listed fitting types decide before user rules, so a rule cannot reclassify them.
            if (c.Categorie == "Raccord")
            {
                switch (tp)
                {
                    case "Elbow": return Nature.Coude;
                    case "Tee": case "Wye": case "LateralTee":
                    case "TapPerpendicular": case "TapAdjustable":
                    case "SpudPerpendicular": case "SpudAdjustable": return Nature.Te;
                    case "Cross": case "LateralCross": return Nature.Croix;
                    case "Transition": return Nature.Reduction;
                    case "Cap": return Nature.Bouchon;
                    case "Union": case "Coupling": case "PipeMechanicalCoupling": return Nature.Manchon;
                    case "PipeFlange": return Nature.Bride;
                }
            }

            // Ensuite : les règles de l'utilisateur, sur la famille et le type.
            var parRegle = ParRegle(c, r);
            // A matching rule overrides the valve part type and the connector-count guess below.
            if (parRegle != null) return parRegle.Value;

            // Les vannes, d'après leur type de pièce.
            if (tp == "ValveBreaksInto" || tp == "ValveNormal") return Nature.Vanne;

            var cs = c.Connecteurs;
            if (c.Categorie == "Raccord")
            {
                if (cs.Count == 1) return Nature.Bouchon;
                if (cs.Count == 3) return Nature.Te;
                if (cs.Count == 4) return Nature.Croix;
                // Opposite connectors give an angle of 180, so a straight piece scores 0 here and
                // a 90° elbow scores 90, well above the 1° allowance.
                if (cs.Count == 2)
                {
                    // Connecteurs non opposés : coude.
                    if (180 - Angle(cs[0].Direction, cs[1].Direction) > 1) return Nature.Coude;
                    // Deux sorties de diamètres différents : réduction ; sinon c'est un manchon.
                    return Math.Abs(cs[0].Diametre - cs[1].Diametre) > 0.5 ? Nature.Reduction : Nature.Manchon;
                }
            }
            // The connector-count guess applies only to fittings; any other unmatched piece is an
            // accessory.
            return Nature.Accessoire;
        }

        /// <summary>La nature donnée par les règles de l'utilisateur, s'il y en a une.</summary>
        private static Nature? ParRegle(Composant c, Reglages r)
        {
            var texte = SansAccents((c.Famille + " " + c.Type).ToLowerInvariant());
            // Rules are tried in list order, and the first matching pattern wins. A rule whose
            // Nature is not a Nature name, ignoring case, is skipped.
            foreach (var regle in r.Regles)
                if (Enum.TryParse(regle.Nature, true, out Nature n))
                    foreach (var motif in (regle.Motif ?? "").Split('|'))
                    {
                        var m = SansAccents(motif.Trim().ToLowerInvariant());
                        // Empty patterns, as from "a||b" or a trailing "|", are skipped, since
                        // Contains("") would match every piece.
                        if (m.Length > 0 && texte.Contains(m)) return n;
                    }
            return null;
        }

        /// <summary>Accents retirés : « échange » devient « echange », « rétention » →
        /// « retention ». Sans quoi des motifs sans accent ne trouvent jamais ces mots.</summary>
        public static string SansAccents(string s)
        {
            var sb = new System.Text.StringBuilder();
            // FormD splits "é" into "e" plus a combining accent, which is a non-spacing mark and
            // is dropped. FormC then recomposes the rest.
            foreach (var c in s.Normalize(System.Text.NormalizationForm.FormD))
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// The dot is clamped because rounding can push it just past ±1 for parallel vectors, where
        /// Acos returns NaN. The result is in degrees, from 0 to 180.
        /// </summary>
        public static double Angle(V3 a, V3 b) => Math.Acos(
            Maths.Borner(a.Unitaire.Dot(b.Unitaire), -1, 1)) / (Math.PI / 180);

        #endregion

        /// <summary>Analyse complète d'un réseau : graphe, orientation, tronçons, alignements, soudures.</summary>
        public static Analyse Construire(Reseau reseau, Reglages reglages)
        {
            // Order matters. The graph creates nodes and edges, and Orienter sets each node's
            // Point from it. ClasserArete reads Point, Aligner needs Genre and Delta, and
            // ChercherSoudures reads Poses and the branch map filled while the graph is built.
            var analyse = new Analyse { Reseau = reseau, Reglages = reglages };
            analyse.ConstruireGraphe();
            analyse.Orienter();
            foreach (var ar in analyse.Aretes) analyse.ClasserArete(ar);
            analyse.Aligner();
            analyse.ChercherSoudures();
            return analyse;
        }

        #region Construction du réseau de pièces

        /// <summary>
        /// Pièces dont aucun connecteur n'est raccordé, mais posées sur une jonction : un de
        /// leurs connecteurs est à portée de celui d'une autre pièce.
        /// </summary>
        private IEnumerable<long> ChercherPoses()
        {
            // Tous les connecteurs, raccordés ou pas.
            var tous = Reseau.Composants.SelectMany(c => c.Connecteurs
                .Select(k => (Composant: c, Connecteur: k))).ToList();

            var poses = new List<long>();
            foreach (var c in Reseau.Composants.Where(c => !c.EstTube && c.Connecteurs.Count > 0
                && c.Connecteurs.All(k => !k.VersComposant.HasValue)))
            {
                // Posée sur une jonction sans y être connectée : un connecteur est à portée
                // d'un autre.
                if (c.Connecteurs.Any(k => tous.Any(x => x.Composant != c
                    && (x.Connecteur.Position - k.Position).Longueur <= 5)))
                    poses.Add(c.Id);
            }
            if (poses.Count > 0)
                Alertes.Add($"{poses.Count} pièce(s) posée(s) sur une jonction sans y être raccordée(s) " +
                    "dans Revit (ex. brides) : comptées en nomenclature, sans cote ni extrémité. " +
                    "Ce sont elles que Revit signale par des triangles de déconnexion.");
            return poses;
        }

        /// <summary>
        /// Retire les connecteurs en double sur les pièces qui en ont plus de deux (familles à
        /// connecteurs multiples, ex. brides). Les connecteurs raccordés passent en premier ; un
        /// connecteur libre est retiré s'il a la même direction qu'un connecteur déjà gardé,
        /// raccordé ou libre à moins de 60 mm.
        /// </summary>
        private void RetirerConnecteursEnDouble()
        {
            int n = 0;
            foreach (var c in Reseau.Composants.Where(c => !c.EstTube && c.Connecteurs.Count > 2))
            {
                var gardes = new List<Connecteur>();
                // Connected connectors sort first, so they are always kept and a free duplicate is
                // dropped against them. OrderBy is stable, so the original order holds within each
                // group.
                foreach (var k in c.Connecteurs.OrderBy(k => k.Libre ? 1 : 0))
                {
                    // Un connecteur hors assemblage n'est jamais un doublon.
                    if (k.Libre && !k.HorsAssemblage && gardes.Any(g => g.Direction.Dot(k.Direction) > 0.99
                        && (!g.Libre || (g.Position - k.Position).Longueur < 60)))
                        n++;
                    else gardes.Add(k);
                }
                if (gardes.Count < c.Connecteurs.Count)
                {
                    c.Connecteurs.Clear();
                    // Kept connectors go back in Index order, so the list keeps the order it had.
                    c.Connecteurs.AddRange(gardes.OrderBy(k => k.Index));
                }
            }
            if (n > 0) Alertes.Add($"{n} connecteur(s) en double ignoré(s) (familles à connecteurs " +
                "multiples, ex. brides) : ce sont eux que Revit signale par des triangles de déconnexion.");
        }

        /// <summary>
        /// Raccorde deux pièces posées face à face même si Revit ne les a pas connectées
        /// (il met des triangles de déconnexion sur ce genre de joint). Conditions : les deux
        /// connecteurs se touchent, et ils ont des directions opposées.
        /// </summary>
        private void RaccorderCoincidents()
        {
            // On énumère le snapshot, pas les composants eux-mêmes : c'est eux qu'on modifie.
            var tous = Reseau.Composants.SelectMany(c => c.Connecteurs.Where(k => !k.VersComposant.HasValue)
                .Select(k => (Composant: c, Connecteur: k))).ToList();
            int nb = 0;
            foreach (var (composant, connecteur) in tous)
                if (!connecteur.VersComposant.HasValue)
                    foreach (var (autre, opposé) in tous)
                        if (autre != composant && !opposé.VersComposant.HasValue
                            && (connecteur.Position - opposé.Position).Longueur <= 2
                            && connecteur.Direction.Dot(opposé.Direction) < -0.99)
                        {
                            // A link needs the two connectors within 2 and facing each other
                            // within about 8° (dot below -0.99). Both sides are linked, so later
                            // walks read the joint from either end.
                            connecteur.VersComposant = autre.Id;
                            connecteur.VersConnecteur = opposé.Index;
                            opposé.VersComposant = composant.Id;
                            opposé.VersConnecteur = connecteur.Index;
                            nb++;
                            // Each connector is paired with at most one other.
                            break;
                        }
            if (nb > 0) Alertes.Add($"{nb} raccordement(s) non connecté(s) dans Revit (connecteurs " +
                "face à face) traité(s) comme raccordé(s).");
        }

        private Noeud NouveauNoeud(Nature n, Composant c, V3 p)
        {
            var nd = new Noeud { Index = Noeuds.Count, Nature = n, Composant = c, PointModele = p };
            Noeuds.Add(nd);
            return nd;
        }

        private Arete NouvelleArete(Noeud a, Noeud b, double diametre)
        {
            var ar = new Arete { Index = Aretes.Count, A = a, B = b, Diametre = diametre };
            Aretes.Add(ar);
            a.Aretes.Add(ar);
            b.Aretes.Add(ar);
            return ar;
        }

        /// <summary>Nœud d'extrémité sur un connecteur ; s'il est hors assemblage, sa suite est notée.</summary>
        private Noeud Extremite(Connecteur c)
        {
            var nd = NouveauNoeud(Nature.Extremite, null, c.Position);
            nd.Suite = c.HorsAssemblage;      // raccordé, mais hors de l'assemblage
            nd.SuiteVers = c.HorsAssemblage ? c.VersComposant : null;
            nd.DiametreMax = nd.DiametreMin = c.Diametre;
            return nd;
        }

        private bool EstMembre(long? id) => id.HasValue && _comp.ContainsKey(id.Value);

        /// <summary>
        /// Reconstitue le graphe : un nœud par pièce de raccord, une arête par suite de tubes,
        /// avec ses extrémités.
        /// </summary>
        private void ConstruireGraphe()
        {
            // Filled first, because EstMembre reads it in every later step.
            foreach (var x in Reseau.Composants) _comp[x.Id] = x;
            // Duplicates are removed before coincident pairing, so a surplus connector cannot be
            // linked in place of the real one. Pieces paired by RaccorderCoincidents are then no
            // longer candidates in ChercherPoses.
            RetirerConnecteursEnDouble();
            RaccorderCoincidents();
            var posees = new HashSet<long>(ChercherPoses());

            // 1) Un nœud par pièce non-tube.
            foreach (var c in Reseau.Composants.Where(c => !c.EstTube))
            {
                if (c.Connecteurs.Count == 0)
                {
                    Alertes.Add($"{c.Designation} ({c.Id}) n'a aucun connecteur de tuyauterie : ignoré.");
                    continue;
                }
                var nature = Classer(c, Reglages);
                if (posees.Contains(c.Id))
                    // Posée près du réseau sans y être connectée : hors du graphe, gardée pour
                    // la nomenclature.
                    Poses.Add(new Noeud {
                        Index = -1, Nature = nature,
                        Composant = c, PointModele = PointAxe(c),
                        DiametreMax = c.Connecteurs.Max(k => k.Diametre),
                        DiametreMin = c.Connecteurs.Min(k => k.Diametre) });
                else
                {
                    // Piquages may move this point later; Orienter runs afterwards, so Point
                    // follows the moved position.
                    var nd = NouveauNoeud(nature, c, PointAxe(c));
                    nd.DiametreMax = c.Connecteurs.Max(k => k.Diametre);
                    nd.DiametreMin = c.Connecteurs.Min(k => k.Diametre);
                    nd.Excentrique = SansAccents((c.Famille + c.Type).ToLowerInvariant()).Contains("excentr");
                    if (c.Connecteurs.Count == 2)
                        nd.AngleCoude = 180 - Angle(c.Connecteurs[0].Direction, c.Connecteurs[1].Direction);
                    _noeudDe[c.Id] = nd;
                    // Pièce de nature inconnue : symbole neutre + une alerte qui dit
                    // quoi renseigner, pour la reconnaître la prochaine fois.
                    if (nature == Nature.Accessoire)
                        Alertes.Add($"Accessoire non reconnu : « {c.Designation} » ({c.Id}) — symbole « ? ». " +
                            "Ajoute une règle dans les réglages pour le reconnaître.");
                }
            }

            // 2) Un tronçon par suite de tubes, point à point. Les tubes de la suite sont
            //    notés, dans l'ordre, sur l'arête.
            var vus = new HashSet<long>();
            foreach (var t in Reseau.Composants.Where(c => c.EstTube))
            {
                if (vus.Contains(t.Id)) continue;
                if (t.Connecteurs.Count < 2)
                {
                    Alertes.Add($"Tube {t.Id} avec moins de deux connecteurs : ignoré.");
                    continue;
                }
                if (t.Connecteurs.Count > 2)
                    Alertes.Add($"Tube {t.Id} : piquage direct sur le tube non géré en v0.1 " +
                                $"(seules les deux extrémités sont lues).");
                // Marked before both walks so neither comes back through this tube.
                vus.Add(t.Id);

                var (gaucheChaine, nGauche) = Suivre(t, t.Connecteurs[0], vus);
                var (droiteChaine, nDroite) = Suivre(t, t.Connecteurs[1], vus);

                // Ordre géométrique de la chaîne : côté gauche retourné, le tube, côté droit.
                var chaine = gaucheChaine.AsEnumerable().Reverse().Concat(new[] { t })
                                         .Concat(droiteChaine).ToList();
                // Diamètre : celui du tube, s'il est renseigné ; sinon celui de son premier connecteur.
                double dia = t.DiametreNominal > 0 ? t.DiametreNominal : t.Connecteurs[0].Diametre;
                var ar = NouvelleArete(nGauche, nDroite, dia);
                ar.Tubes.AddRange(chaine);
            }

            // 2 bis) Les connecteurs des pièces : extrémités libres ou hors assemblage, et
            //    jonctions directes entre deux pièces de raccord.
            var jonctions = new HashSet<string>();
            foreach (var c in Reseau.Composants.Where(c => !c.EstTube && _noeudDe.ContainsKey(c.Id)))
            {
                var nd = _noeudDe[c.Id];
                foreach (var k in c.Connecteurs)
                {
                    if (k.Libre || !EstMembre(k.VersComposant))
                    {
                        // Rien du tout, ou une pièce hors assemblage : le tronçon s'arrête là.
                        if (!k.Libre) k.HorsAssemblage = true;
                        var ex = Extremite(k);
                        NouvelleArete(nd, ex, k.Diametre);
                        if (!ex.Suite) Alertes.Add($"Connecteur libre sur « {c.Designation} » ({c.Id}).");
                        continue;
                    }
                    var autre = _comp[k.VersComposant.Value];
                    // A tube neighbour already sits on a tube edge. A neighbour with no node gets
                    // neither an edge nor an end.
                    if (autre.EstTube || !_noeudDe.ContainsKey(autre.Id)) continue;   // déjà parcouru
                    // Both fittings see the joint, and the key keeps one edge per pair: pieces 12
                    // and 7 give "7-12" from either side.
                    var clé = Math.Min(c.Id, autre.Id) + "-" + Math.Max(c.Id, autre.Id);
                    if (!jonctions.Add(clé)) continue;
                    NouvelleArete(nd, _noeudDe[autre.Id], k.Diametre);
                }
            }

            // Runs once all tube edges exist, since it splits them.
            Piquages();
            if (Noeuds.Count == 0) Alertes.Add("Aucun élément de tuyauterie dans l'assemblage.");
        }
        #endregion

        #region Sens d'orientation du modèle

        /// <summary>
        /// Rotation d'ensemble autour de la verticale. On cherche la direction dominante du
        /// réseau en additionnant les directions des arêtes horizontales, angle quadruplé.
        /// </summary>
        private void Orienter()
        {
            Rotation = 0;
            if (Reglages.OrienterSurReseau)
            {
                double sx = 0, sy = 0;
                foreach (var ar in Aretes)
                {
                    var d = ar.B.PointModele - ar.A.PointModele;
                    double lh = d.Horizontale;
                    // Runs under 1 horizontally, or steeper than about 78° (horizontal below 0.2
                    // of the length), are left out.
                    if (lh < 1 || lh < 0.2 * d.Longueur) continue;   // pentes et verticalité : on les ignore
                    // Quadrupling the angle folds directions 90° apart onto one vector, so runs
                    // along X and along Y add up instead of cancelling. A run at 10° and one at
                    // 100° both give 40°, and the same run reversed at 190° gives 760°, which is
                    // also 40°. Each run is weighted by its horizontal length.
                    double ang4 = 4 * Math.Atan2(d.Y, d.X);
                    sx += lh * Math.Cos(ang4);
                    sy += lh * Math.Sin(ang4);
                }
                if (Math.Abs(sx) + Math.Abs(sy) > 1e-6)
                {
                    // Dividing by 4 brings the summed angle back to the nearest axis. Turning by
                    // it puts the dominant runs on X and Y.
                    double ang = Math.Atan2(sy, sx) / 4;     // dans ]-45°, 45°]
                    // A dominant direction within half the angle tolerance is left unrotated; with
                    // ToleranceAngle 5 that is 2.5°.
                    if (Math.Abs(ang) > Reglages.ToleranceAngle * Math.PI / 180 / 2)
                        Rotation = ang;
                }
            }
            foreach (var nd in Noeuds) nd.Point = nd.PointModele.TourneZ(-Rotation);
        }

        #endregion

        #region Sens d'orientation des tronçons (nature, angle, pente)

        private void ClasserArete(Arete a)
        {
            var v = a.B.Point - a.A.Point;
            a.Delta = v;
            a.Longueur = v.Longueur;
            a.Horizontale = v.Horizontale;

            // An edge shorter than 0.5 is classed Nul with no angle or slope set, and Aligner
            // never chains through it.
            if (a.Longueur < 0.5) { a.Genre = Genre.Nul; return; }

            double tol = Reglages.ToleranceAngle * Math.PI / 180;
            a.AngleVertical = Math.Atan2(v.Z, a.Horizontale) / (Math.PI / 180);

            // Vertical : dans la tolérance d'angle, ou un faible décalage horizontal
            // (au plus le décalage déclaré par l'utilisateur) sur une forte dénivelée.
            if (Math.Atan2(a.Horizontale, Math.Abs(v.Z)) < tol
                || a.Horizontale <= Reglages.DecalageVerticalMax && Math.Abs(v.Z) > 10 * a.Horizontale)
            {
                // Example of the offset test: a horizontal offset of 20 over a drop of 300 (about
                // 3.8°) counts as vertical when DecalageVerticalMax is at least 20, even beyond
                // the angle tolerance.
                a.Genre = Genre.Axe;
                a.Pente = 0;
                return;
            }

            a.Pente = v.Z / a.Horizontale;

            // Axe en plan le plus proche parmi X+, Y+, X-, Y-. Le segment garde le même
            // sens : c'est le dessin qui fera le biais, pas un renversement du tronçon.
            double cap = Math.Atan2(v.Y, v.X);
            // This picks the nearest quarter turn. A heading of 170° gives k = 2, axis X- and rel
            // -10°; a heading of 30° gives k = 0, axis X+ and rel 30°. Rounding cos and sin makes
            // the axis components exactly 0 or ±1.
            double k = Math.Round(cap / (Math.PI / 2));
            double rel = cap - k * Math.PI / 2;      // dans ]-45°, 45°]
            a.AxePlan = new V3(Math.Round(Math.Cos(k * Math.PI / 2)),
                               Math.Round(Math.Sin(k * Math.PI / 2)), 0);
            a.AnglePlan = Math.Abs(rel) / (Math.PI / 180);
            bool axial = Math.Abs(rel) < tol;        // aligné sur l'axe en plan

            // A rise of 10 over 1000 horizontal is 1 %.
            double pct = Math.Abs(a.Pente) * 100;
            if (axial)
                a.Genre = pct <= Reglages.PenteNulle ? Genre.Axe
                        : pct <= Reglages.PenteMax ? Genre.Pente
                        : Genre.BiaisVertical;
            else
                a.Genre = pct <= Reglages.PenteMax ? Genre.BiaisPlan : Genre.Biais3D;
        }

        /// <summary>Tronçon dont la pente est supérieure au seuil (dessinée pleine).</summary>
        public bool EnPente(Arete a) => (a.Genre == Genre.Pente || a.Genre == Genre.BiaisPlan)
                                        && Math.Abs(a.Pente) * 100 > Reglages.PenteNulle;

        /// <summary>
        /// Regroupe dans le même alignement les tronçons qui se suivent pour former une ligne
        /// droite (passant par un raccord ou un manchon), afin de faciliter la lecture.
        /// </summary>
        private void Aligner()
        {
            int alignement = 0;
            foreach (var ar in Aretes)
            {
                // A non-negative Alignement marks an edge already grouped. Each ungrouped edge
                // starts a new group, grown through the stack.
                if (ar.Alignement >= 0) continue;
                ar.Alignement = alignement;
                var pile = new Stack<Arete>();
                pile.Push(ar);
                while (pile.Count > 0)
                {
                    var courante = pile.Pop();
                    foreach (var nd in new[] { courante.A, courante.B })
                    {
                        // On ne cherche la suite d'un tronçon qu'à un nœud de passage
                        // (exactement deux tronçons) : pas à un coude ni à un Té.
                        if (nd.Aretes.Count != 2) continue;
                        if (nd.Nature == Nature.Coude || nd.Nature == Nature.Te
                            || nd.Nature == Nature.Croix) continue;
                        var autre = ReferenceEquals(nd.Aretes[0], courante) ? nd.Aretes[1] : nd.Aretes[0];
                        if (autre.Alignement >= 0) continue;
                        if (autre.Genre == Genre.Nul) continue;
                        if (courante.Genre == Genre.Nul) continue;
                        // Colinéaires (sens indifférent) seulement.
                        double cos = Math.Abs(courante.Delta.Unitaire.Dot(autre.Delta.Unitaire));
                        // A cosine of 0.9998 is about 1.1°. The absolute value ignores direction,
                        // since an edge's A and B need not run the same way as its neighbour's.
                        if (cos < 0.9998) continue;
                        autre.Alignement = alignement;
                        pile.Push(autre);
                    }
                }
                alignement++;
            }
        }
        #endregion

        /// <summary>
        /// Suit un tube de proche en proche depuis un de ses connecteurs : renvoie les tubes
        /// intermédiaires (dans l'ordre de suite) et le nœud atteint (raccord ou extrémité).
        /// </summary>
        private (List<Composant>, Noeud) Suivre(Composant tube, Connecteur depart,
                                                HashSet<long> vus)
        {
            var inter = new List<Composant>();
            var k = depart;
            var t = tube;

            while (true)
            {
                if (k.Libre || !EstMembre(k.VersComposant))
                {
                    if (!k.Libre) k.HorsAssemblage = true;
                    var ex = Extremite(k);
                    if (!ex.Suite) Alertes.Add($"Extrémité libre sur le tube {t.Id}.");
                    return (inter, ex);
                }
                var suivant = _comp[k.VersComposant.Value];

                // Pièce de raccord : la suite s'arrête à son nœud.
                if (!suivant.EstTube)
                {
                    // A piece with no node ends the chain on an end node at this connector.
                    if (_noeudDe.TryGetValue(suivant.Id, out var nd)) return (inter, nd);
                    return (inter, Extremite(k));           // pièce non reconnue
                }
                // Stopping on a seen tube bounds the loop: each pass adds a new id to vus, so a
                // closed ring of tubes ends instead of cycling.
                if (vus.Contains(suivant.Id) || suivant.Connecteurs.Count < 2)
                    return (inter, Extremite(k));           // tube déjà parcouru ou non conforme

                vus.Add(suivant.Id);
                inter.Add(suivant);

                // Entrée du tube intermédiaire : le connecteur relié au tube précédent (et à
                // l'index noté par Revit s'il l'est), à défaut le plus proche ; la sortie est l'autre.
                var entree = suivant.Connecteurs
                    .FirstOrDefault(c => c.VersComposant == t.Id
                        && (!k.VersConnecteur.HasValue || c.Index == k.VersConnecteur))
                    ?? suivant.Connecteurs.OrderBy(c => (c.Position - k.Position).Longueur).First();
                // The exit is the first connector that is not the entry; on a tube with more than
                // two connectors, the rest are not followed.
                k = suivant.Connecteurs.First(c => !ReferenceEquals(c, entree));

                t = suivant;
            }
        }

        /// <summary>
        /// Pièces piquées sur un tube (raccordées à un tube qui, lui, ne les voit pas à ses
        /// extrémités) : l'arête du tube porteur est coupée en deux au pied de la perpendiculaire
        /// depuis le connecteur, et la pièce devient un Té à cet endroit.
        /// </summary>
        private void Piquages()
        {
            foreach (var c in Reseau.Composants.Where(c => !c.EstTube && _noeudDe.ContainsKey(c.Id)))
            {
                var nd = _noeudDe[c.Id];
                foreach (var k in c.Connecteurs)
                {
                    if (k.Libre || !EstMembre(k.VersComposant)) continue;
                    var porteur = _comp[k.VersComposant.Value];
                    // If the tube's own connectors point at this piece, the joint is end to end
                    // and the tube chain already covers it. Only a piece the tube does not see is
                    // a branch on its body.
                    if (!porteur.EstTube
                        || porteur.Connecteurs.Any(x => x.VersComposant == c.Id)) continue; // bout à bout
                    // Le tube porteur peut être déjà coupé par un autre piquage : sa moitié la plus proche.
                    var ar = Aretes.Where(a => a.Tubes.Contains(porteur))
                        .OrderBy(a => DistanceSegment(k.Position, a.A.PointModele, a.B.PointModele)).FirstOrDefault();
                    if (ar == null) continue;
                    // Read by ChercherSoudures, which keeps a branched piece's welds only against
                    // this carrier tube.
                    _piquages[c.Id] = porteur.Id;
                    // Pied de la perpendiculaire depuis le connecteur sur l'arête porteuse.
                    var a2 = ar.A.PointModele;
                    var u = ar.B.PointModele - a2;
                    double l2 = u.Dot(u);
                    // The foot is clamped to [0, 1] so the node stays between the edge's ends, and
                    // a degenerate edge puts it at the midpoint. With ends (0,0,0) and (1000,0,0),
                    // a connector at (300,40,0) gives tb 0.3 and a node at (300,0,0).
                    double tb = l2 < 1e-9 ? 0.5 : Maths.Borner((k.Position - a2).Dot(u) / l2, 0, 1);
                    nd.PointModele = a2 + u * tb;
                    if (nd.Nature != Nature.Te && nd.Nature != Nature.Croix) nd.Nature = Nature.Te;
                    // The split edge is detached from both end nodes as well as from the list, so
                    // no node keeps a reference to it.
                    ar.A.Aretes.Remove(ar); ar.B.Aretes.Remove(ar); Aretes.Remove(ar);
                    // Both halves keep the full tube list of the split edge, so a tube carrying a
                    // branch belongs to two edges.
                    NouvelleArete(ar.A, nd, ar.Diametre).Tubes.AddRange(ar.Tubes);
                    NouvelleArete(nd, ar.B, ar.Diametre).Tubes.AddRange(ar.Tubes);
                }
            }
            // NouvelleArete numbers edges from Aretes.Count, so after a removal a new edge can
            // share an Index with a surviving one. Renumbering restores 0 to Count-1.
            for (int i = 0; i < Aretes.Count; i++) Aretes[i].Index = i;   // index contigu
        }

        public static V3 PointAxe(Composant c)
        {
            var k = c.Connecteurs;
            if (k.Count == 1) return k[0].Position;
            var milieu = k.Aggregate(V3.Zero, (s, x) => s + x.Position) / k.Count;
            // L'axe passe par les connecteurs : on intersecte leurs droites ; si l'intersection
            // est introuvable ou trop loin, on garde le milieu des connecteurs.
            var inter = Maths.IntersectionDroites(k.Select(x => (x.Position, x.Direction)).ToArray());
            if (inter == null) return milieu;
            double portee = k.Max(x => (x.Position - milieu).Longueur);
            // Connectors 30 from their centre accept an intersection up to 150 away; small pieces
            // still get 50.
            return (inter.Value - milieu).Longueur <= Math.Max(5 * portee, 50)
                ? inter.Value : milieu;
        }

        /// <summary>Natures dont les joints sont soudés.</summary>
        private static bool ASouder(Nature n) => n == Nature.Tube || n == Nature.Coude || n == Nature.Te
            || n == Nature.Croix || n == Nature.Reduction || n == Nature.Bouchon || n == Nature.Bride;

        private void ChercherSoudures()
        {
            // Soudure : les deux pièces du joint sont parmi les natures à souder et
            // ni l'une ni l'autre n'est piquée sur un autre tube que celui du joint.
            var seen = new HashSet<string>();
            foreach (var c in Reseau.Composants)
                foreach (var k in c.Connecteurs)
                    if (!k.Libre && EstMembre(k.VersComposant))
                    {
                        var o = _comp[k.VersComposant.Value];
                        string clé = Math.Min(c.Id, o.Id) + "-" + Math.Max(c.Id, o.Id);
                        if (!seen.Add(clé)) continue;
                        if (_piquages.TryGetValue(c.Id, out long p1) && o.Id != p1) continue;
                        if (_piquages.TryGetValue(o.Id, out long p2) && c.Id != p2) continue;
                        Nature NatureDe(Composant x) => x.EstTube ? Nature.Tube
                            : (_noeudDe.TryGetValue(x.Id, out var nd) ? nd.Nature : Nature.Accessoire);
                        var nA = NatureDe(c); var nB = NatureDe(o);
                        if (!ASouder(nA) || !ASouder(nB)) continue;
                        // Brides entre elles : un joint boulonné, pas une soudure.
                        if (nA == Nature.Bride && nB == Nature.Bride) continue;
                        Soudures.Add(new Soudure { Position = k.Position, A = c, B = o });
                    }

            // Brides posées sur une jonction sans y être raccordées : une soudure sur leur face
            // libre (celle qu'aucune autre pièce ne touche), avec le tube le plus proche s'il
            // passe à moins de 10 mm.
            var tous = Reseau.Composants.SelectMany(x => x.Connecteurs
                .Select(k => (Composant: x, Connecteur: k))).ToList();
            foreach (var pose in Poses.Where(p => p.Nature == Nature.Bride && p.Composant.Connecteurs.Count > 0))
            {
                var cs = pose.Composant.Connecteurs;
                // The face is the first connector that no other piece's connector reaches within
                // 5. If every face is touched, the first connector is used.
                var face = cs.FirstOrDefault(k => !tous.Any(x => x.Composant != pose.Composant
                    && (x.Connecteur.Position - k.Position).Longueur <= 5)) ?? cs[0];
                var tube = Reseau.Composants.Where(t => t.EstTube && t.Connecteurs.Count >= 2)
                    .OrderBy(t => DistanceSegment(face.Position, t.Connecteurs[0].Position, t.Connecteurs[1].Position))
                    .FirstOrDefault();
                bool surTube = tube != null
                    && DistanceSegment(face.Position, tube.Connecteurs[0].Position, tube.Connecteurs[1].Position) <= 10;
                // With no tube within 10, B is the flange itself.
                Soudures.Add(new Soudure { Position = face.Position, A = pose.Composant,
                    B = surTube ? tube : pose.Composant });
            }
        }

        /// <summary>Distance d'un point à un segment.</summary>
        private static double DistanceSegment(V3 p, V3 a, V3 b)
        {
            var u = b - a;
            double l2 = u.Dot(u);
            // The clamp makes points beyond an end measure to that end. With a (0,0,0), b
            // (100,0,0) and p (150,20,0), t is 1 and the distance about 53.9.
            double t = l2 < 1e-9 ? 0 : Maths.Borner((p - a).Dot(u) / l2, 0, 1);
            return (p - (a + u * t)).Longueur;
        }
    }
}
