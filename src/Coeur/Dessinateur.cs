using IsoTuyauterie.Modele;
using System.Globalization;

namespace IsoTuyauterie.Coeur
{
    /// <summary>
    /// Transforme un graphe en isométrique. Aucun appel Revit.
    /// </summary>
    public class Dessinateur
    {
        private readonly Analyse _an;
        private readonly Reglages _r;
        /// <summary>
        /// The fr-FR culture gives a decimal comma and French digit grouping in every number drawn.
        /// </summary>
        private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

        /// <summary>cos 30°.</summary>
        private static readonly double C30 = System.Math.Cos(30 * System.Math.PI / 180);
        /// <summary>
        /// Quarter turns about Z, from 0 to 3, applied by Projeter before projecting.
        /// </summary>
        private int _quadrant;
        /// <summary>
        /// Mean of the projected node positions. The outward normals and label sides are measured
        /// from it.
        /// </summary>
        private V2 _centre;
        private readonly OptionsDessin _o;
        private readonly Dessin _d = new();
        private readonly Dictionary<Noeud, V3> _pos3 = new();
        private readonly Dictionary<Noeud, V2> _pos = new();
        /// <summary>
        /// Index in _d.Traits of the first drawn segment of each edge.
        /// </summary>
        private readonly Dictionary<Arete, int> _traitDe = new();
        /// <summary>
        /// Label side chosen for each node by SymboleNoeud. Niveaux reads it, so it must be filled
        /// first.
        /// </summary>
        private readonly Dictionary<Noeud, V2> _coteRepere = new();
        /// <summary>
        /// Characteristic points of each edge, ordered from A to B. The last point is always B.
        /// </summary>
        private readonly Dictionary<Arete, List<V3>> _pts = new();
        /// <summary>
        /// Every segment end, as (3D point, trait index, 0 for start or 1 for end). Accroche looks
        /// dimension points up here.
        /// </summary>
        private readonly List<(V3 p, int trait, int fin)> _accroches = new();

        private Dessinateur(Analyse an, OptionsDessin o)
        {
            _an = an;
            _r = an.Reglages;
            // A null options argument falls back to default options.
            _o = o ?? new OptionsDessin();
        }

        /// <summary>Passage pur : l'Analyse peut être fabriquée à la main en test.</summary>
        public static Dessin Dessiner(Analyse an, OptionsDessin options = null)
        {
            var d = new Dessinateur(an, options);
            d._d.Presentation = d._o.Presentation;
            // Placer fills _pos and _centre, which everything in Produire reads, so it must run
            // first.
            d.Placer();
            d.Produire();
            return d._d;
        }

        /// <summary>
        /// Direction canonique d'une arête, EN DEHORS de la rotation de vue —
        /// celle-ci passe par V3.TourneZ quand on place les points.
        /// </summary>
        public static V3 DirectionSchema(Arete a)
        {
            V3 d = a.Delta;
            switch (a.Genre)
            {
                case Genre.Axe: return AxeLePlusProche(d);
                case Genre.Pente: return a.AxePlan;
                case Genre.BiaisPlan:
                    {
                        double ta = System.Math.Atan2(d.Y, d.X);
                        double ae = System.Math.Atan2(a.AxePlan.Y, a.AxePlan.X);
                        double da = System.Math.Atan2(System.Math.Sin(ta - ae), System.Math.Cos(ta - ae));
                        // The drawn direction turns only 60 % of the way from the plan axis to the
                        // true direction. The atan2 of sin/cos wraps the gap into (−π, π] so it
                        // never turns the long way. Example: axis 0°, true 50° gives a drawn angle
                        // of 30°.
                        double to = ae + da * 0.6;
                        return new V3(System.Math.Cos(to), System.Math.Sin(to), 0);
                    }
                // The horizontal part lies along AxePlan, scaled by the plan length, and the real
                // Δz is added before normalising.
                case Genre.BiaisVertical: return (a.AxePlan * a.Horizontale + V3.AxeZ * d.Z).Unitaire;
                case Genre.Biais3D: return d.Unitaire;
                default: return V3.AxeX;
            }
        }

        private static V3 AxeLePlusProche(V3 d)
        {
            double x = System.Math.Abs(d.X), y = System.Math.Abs(d.Y), z = System.Math.Abs(d.Z);
            // Ties go to Z, then X. A zero delta gives a zero vector, because Sign(0) is 0.
            if (z >= x && z >= y) return new V3(0, 0, System.Math.Sign(d.Z));
            if (x >= y) return new V3(System.Math.Sign(d.X), 0, 0);
            return new V3(0, System.Math.Sign(d.Y), 0);
        }

        private double LongueurDessin(Arete a)
        {
            // Axis edges always get half the minimum length, whatever their real length.
            if (a.Genre == Genre.Axe) return _r.LongueurMin * 0.5;
            // Drawn length grows with the square root of the real length, then is clamped.
            // Example: Facteur 0.5 and 10 000 mm give 50, before clamping to [LongueurMin,
            // LongueurMax].
            return Maths.Borner(_r.Facteur * System.Math.Sqrt(a.Longueur), _r.LongueurMin, _r.LongueurMax);
        }

        /// <summary>Orientation de la vue = 4 quadrants à 90°, choisis au placement.
        /// Le dessin reste isométrique (angles 30°) quelle que soit l'orientation.</summary>
        private V2 Projeter(V3 p)
        {
            p = p.TourneZ(_quadrant * System.Math.PI / 2);
            // Isometric projection: screen x = (x − y)·cos 30°, screen y = (x + y)/2 + z. Example:
            // (1,0,0) gives (0.866, 0.5), and (0,0,1) gives (0, 1).
            return new V2((p.X - p.Y) * C30, (p.X + p.Y) * 0.5 + p.Z);
        }

        // --- placement 3D --------------------------------------------------
        private void Placer()
        {
            if (_o.Presentation)
            {
                // Même géométrie 3D, autre œil. Pas de façade droite, pas de tournage,
                // pas de contrôle de croisement : la dimétrie se lit naturellement.
                foreach (Noeud n in _an.Noeuds) _pos[n] = _o.Projection(n.PointModele);
                // In presentation mode, crossings are counted once with the caller's projection;
                // no quadrant search is done.
                _d.Croisements = Iso.Croisements(_an.Aretes, n => _pos[n]);
                // With no nodes the centre is the origin, which avoids Average on an empty
                // sequence.
                _centre = _pos.Count > 0 ? new V2(_pos.Values.Average(p => p.X), _pos.Values.Average(p => p.Y)) : V2.Zero;
                return;
            }
            var restants = new HashSet<Noeud>(_an.Noeuds);
            double depart = 0;
            while (restants.Count > 0)
            {
                // Les extrémités (départs, arrivées) en tête de suite.
                Noeud r = restants.Where(n => n.Nature == Nature.Extremite)
                                  .OrderBy(n => n.Point.Z).ThenBy(n => n.Point.X).ThenBy(n => n.Point.Y)
                                  .FirstOrDefault() ?? restants.OrderBy(n => n.Index).First();
                var suite = new List<Noeud>();
                var file = new Queue<Noeud>();
                // Breadth-first placement from the root. A node keeps the position of the first
                // edge that reaches it. An edge that closes a loop moves nothing, so it is drawn
                // between two independently placed ends.
                _pos3[r] = V3.Zero; restants.Remove(r); file.Enqueue(r);
                while (file.Count > 0)
                {
                    Noeud n = file.Dequeue();
                    suite.Add(n);
                    foreach (Arete a in n.Aretes)
                    {
                        Noeud autre = a.Autre(n);
                        if (!restants.Contains(autre)) continue;
                        // Sens dans lequel l'arête est vraiment parcourue depuis n.
                        V3 d = DirectionSchema(a) * (n == a.A ? 1 : -1);
                        _pos3[autre] = _pos3[n] + d * LongueurDessin(a);
                        restants.Remove(autre); file.Enqueue(autre);
                    }
                }
                // Chaque réseau isolé part de SA plus petite abscisse visée (x−y),
                // avec un vide de 40 mm derrière l'encombrement du précédent.
                if (depart != 0)
                {
                    double sv = suite.Min(n => _pos3[n].X - _pos3[n].Y);
                    // Example: previous extent up to 120 gives depart 160. If this network's
                    // smallest x − y is −30, it moves by +190.
                    foreach (Noeud n in suite) _pos3[n] += new V3(depart - sv, 0, 0);
                }
                // 40 is the gap left after the current network's largest x − y.
                depart = suite.Max(n => _pos3[n].X - _pos3[n].Y) + 40;
            }

            // Orientation de vue = celle qui croise le moins de tronçons.
            int meilleur = 0, meilleurN = int.MaxValue;
            // All four quadrants are tried. The strict < keeps the lowest quadrant on ties.
            for (int q = 0; q < 4; q++)
            {
                _quadrant = q;
                int n = CompterCroisements();
                if (n < meilleurN) { meilleurN = n; meilleur = q; }
            }
            _quadrant = meilleur;
            _d.Croisements = meilleurN;

            // Projection happens only after the quadrant is fixed. _pos must not be filled before
            // this point.
            foreach (Noeud n in _an.Noeuds) _pos[n] = Projeter(_pos3[n]);
            _centre = _pos.Count > 0 ? new V2(_pos.Values.Average(p => p.X), _pos.Values.Average(p => p.Y)) : V2.Zero;

            // Crossings are only reported, not resolved.
            if (meilleurN > 0)
                _d.Alertes.Add($"{meilleurN} croisement(s) de tronçons sur l'iso : à reprendre à la main (déplacer les éléments) en attendant l'anti-chevauchement automatique.");
        }

        /// <summary>Croisements de l'iso avec les points tournés du quadrant courant.</summary>
        private int CompterCroisements() =>
            Iso.Croisements(_an.Aretes, n => Projeter(_pos3[n]));

        // --- tracé ---------------------------------------------------------
        private int AjouterTrait(V2 a, V2 b, StyleTrait s)
        {
            _d.Traits.Add(new Trait(a, b, s));
            // The returned index identifies the trait for cotes, accroches and angle cotes. Traits
            // must therefore only ever be appended.
            return _d.Traits.Count - 1;
        }

        /// <summary>
        /// Cote entre a et b, décalée de la distance donnée du côté de cote, et
        /// accrochée aux traits et noeuds indiqués.
        /// </summary>
        private void AjouterCote(V2 a, V2 b, V2 cote, double distance, string valeur,
                                 int traitA, int finA, int traitB, int finB,
                                 int noeudA = -1, int noeudB = -1,
                                 V3? pointA = null, V3? pointB = null)
        {
            var axe = (b - a).Unitaire;
            // A unit vector has length 1, so this only rejects a segment too short to give a
            // direction.
            if (axe.Longueur < 0.5) return;
            var decalage = cote.Unitaire * distance;
            _d.Cotes.Add(new Cote(a, b, decalage, valeur)
            {
                TraitA = traitA, FinA = finA, TraitB = traitB, FinB = finB,
                NoeudA = noeudA, NoeudB = noeudB, PointA = pointA, PointB = pointB
            });
        }

        /// <summary>Normale au segment pointant vers l'extérieur du dessin.</summary>
        private V2 NormaleExterieure(V2 a, V2 b)
        {
            var n = (b - a).Unitaire.Normale;
            V2 milieu = (a + b) * 0.5;
            // The normal is flipped to point away from the drawing centre, using the segment
            // midpoint.
            return n.Dot(milieu - _centre) >= 0 ? n : -n;
        }

        // --- textes --------------------------------------------------------
        public static string Mm(double v) => System.Math.Round(v).ToString("0", Fr);

        private static string Pourcent(double p)
        {
            double a = System.Math.Abs(p) * 100;
            // Below 1 % two decimals are shown, otherwise one. Example: 0.005 gives "0,50 %" and
            // 0.02 gives "2,0 %". The sign is dropped.
            return (a < 1 ? a.ToString("0.00", Fr) : a.ToString("0.0", Fr)) + " %";
        }

        /// <summary>
        /// Niveau sur l'axe en mètres, toujours signé.
        /// </summary>
        private static string Niveau(double zmm) =>
            (zmm >= 0 ? "+" : "−") + (System.Math.Abs(zmm) / 1000.0).ToString("0.000", Fr);

        /// <summary>
        /// FormatDN is a composite format whose {0} receives the rounded diameter.
        /// </summary>
        private string DN(double d) => string.Format(Fr, _r.FormatDN, System.Math.Round(d));

        // --- dessin seul ---------------------------------------------------
        private void Produire()
        {
            _d.Titre = _an.Reseau.Nom;
            _d.Alertes.AddRange(_an.Alertes);
            // Tubes are numbered before the segment loop, because the axis labels read repTubes.
            Dictionary<long, string> repTubes = NumeroterTubes();
            NumeroterComposants();
            // Padding depends on the final line count, so this runs only after
            // NumeroterComposants.
            foreach (LigneNomenclature l in _d.Nomenclature) l.RepereTexte = TexteRepere(l.Repere, _d.Nomenclature.Count);

            // Le DN d'un alignement s'inscrit une fois, sur son plus long tronçon.
            Dictionary<int, Arete> portant = _an.Aretes.GroupBy(a => a.Alignement)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.Longueur).First());

            // Placement des textes d'abord : les traits doivent s'écarter des balises.
            PreparerPointsDeCote();

            // --- tronçons en premier (à l'export tout est dessiné) ---
            foreach (Arete a in _an.Aretes)
            {
                List<V3> pts = _pts[a];
                for (int k = 0; k + 1 < pts.Count; k++)
                {
                    int tr = AjouterTrait(Pos2(a, pts[k]), Pos2(a, pts[k + 1]), StyleTrait.Axe);
                    // Only the first segment is remembered. Triangle and its angle cote attach to
                    // it.
                    if (k == 0) _traitDe[a] = tr;
                    // Both ends of every segment are recorded. Shared points match the earliest
                    // segment added.
                    _accroches.Add((pts[k], tr, 0));
                    _accroches.Add((pts[k + 1], tr, 1));
                    // Axes 3D projetés : base des symboles orientés et du test de proximité.
                    _d.SegmentsAxe.Add((pts[k], pts[k + 1]));
                }
            }
            foreach (Arete a in _an.Aretes)
            {
                V2 pa = _pos[a.A], pb = _pos[a.B];
                if (a.Genre != Genre.Nul)
                {
                    // Labels are skipped when an edge is shorter than 0.5 on screen, but its
                    // segments are already drawn.
                    if ((pb - pa).Longueur < 0.5) continue;
                    V2 n = NormaleExterieure(pa, pb);
                    double ang = Maths.AngleLisible((pb - pa).Angle);
                    int tr = _traitDe[a];

                    switch (a.Genre)
                    {
                        case Genre.BiaisPlan:
                            // Plan legs are ΔX, then ΔY. The angle is measured from the X leg.
                            // Example: ΔX 300 and ΔY 400 give 53.1°.
                            Triangle(a, pa, pb, new V3(a.Delta.X, 0, 0), new V3(0, a.Delta.Y, 0),
                                     System.Math.Abs(a.Delta.X), System.Math.Abs(a.Delta.Y),
                                     System.Math.Atan2(System.Math.Abs(a.Delta.Y), System.Math.Abs(a.Delta.X)) * 180 / System.Math.PI);
                            break;
                        case Genre.BiaisVertical:
                            Triangle(a, pa, pb, new V3(a.Delta.X, a.Delta.Y, 0), new V3(0, 0, a.Delta.Z),
                                     a.Horizontale, System.Math.Abs(a.Delta.Z), System.Math.Abs(a.AngleVertical));
                            break;
                        case Genre.Biais3D:
                            Triangle(a, pa, pb, new V3(a.Delta.X, a.Delta.Y, 0), new V3(0, 0, a.Delta.Z),
                                     a.Horizontale, System.Math.Abs(a.Delta.Z), System.Math.Abs(a.AngleVertical));
                            // biais 3D : projections signalées en plus du triangle
                            _d.Textes.Add(new Texte((pa + pb) * 0.5 - n * 9,
                                $"biais 3D : ΔX {Mm(System.Math.Abs(a.Delta.X))} · ΔY {Mm(System.Math.Abs(a.Delta.Y))} · ΔZ {Mm(System.Math.Abs(a.Delta.Z))}", ang) { Rouge = true });
                            break;
                    }

                    // Diamètres et repères inscrits sur l'axe, un DN par alignement.
                    bool porteur = portant[a.Alignement] == a;
                    var ligne = new List<string>();
                    if (porteur && a.Diametre > 0) ligne.Add(DN(a.Diametre));
                    if (a.Tubes.Count > 0) ligne.Add(string.Join("+", a.Tubes.Select(t => repTubes[t.Id])));
                    if (ligne.Count > 0) _d.Textes.Add(new Texte((pa + pb) * 0.5 - n * 2.6, string.Join(" · ", ligne), ang));

                    // Consigne de pente : la flèche s'écarte de l'extrémité qui est une jonction.
                    if (APente(a))
                    {
                        // The arrow runs A→B when Pente is negative, otherwise B→A.
                        V2 dir = a.Pente < 0 ? (pb - pa) : (pa - pb);
                        bool eA = EstJonction(a.A), eB = EstJonction(a.B);
                        // With one junction end, the arrow moves to 68 % or 32 % along the edge,
                        // away from that end. With none or two, it sits at mid-edge.
                        double tp = eA == eB ? 0.5 : (eA ? 0.68 : 0.32);
                        V2 pm = pa + (pb - pa) * tp - n * 6.2;
                        _d.Symboles.Add(new Symbole("Pente", pm, dir.Angle));
                        double dz = System.Math.Abs(a.Delta.Z);
                        _d.Textes.Add(new Texte(pm - n * 3.4,
                            $"pente {Pourcent(a.Pente)} — Δz {Mm(dz)}", ang) { Rouge = true });
                    }
                }
            }

            // Cotes en chaîne par alignement, sur les tronçons droits et en pente visibles.
            foreach (var alignement in _an.Aretes.Where(a => (a.Genre == Genre.Axe || a.Genre == Genre.Pente) && (_pos[a.B] - _pos[a.A]).Longueur >= 0.5)
                                            .GroupBy(a => a.Alignement))
                if (CotesEnChaine(alignement.ToList()) > 1 && _r.CoteTotaleParAlignement)
                    CoteTotale(alignement.ToList());
            // SymboleNoeud fills _coteRepere, so it must run before Niveaux.
            foreach (Noeud n in _an.Noeuds) SymboleNoeud(n);
            if (_r.CotesNiveau) Niveaux();
            if (_r.Soudures) Soudures();

            // Presentation output skips text spreading. The legend is still added, after
            // everything else, so Etendue covers the whole drawing.
            if (_o.Presentation)
            {
                NordEtLegende();
                return;
            }

            // Les cotes n'écrasent ni traits ni symboles. On collecte les
            // ancres (cotes repoussées de leur ligne + tracés), puis on place les textes.
            var ancres = _d.Cotes.Select(c => (c.A + c.Decalage, c.B + c.Decalage, 0.5))
                .Concat(_d.Traits.Where(t => t.Style == StyleTrait.Axe || t.Style == StyleTrait.Fin)
                .Select(t => (t.A, t.B, t.Style == StyleTrait.Axe ? 1.2 : 0.5))).ToList();
            var cotes = _d.Cotes.Select(c =>
            {
                V2 a = c.A + c.Decalage, b = c.B + c.Decalage;
                // Dimension text sits 1.6 beyond the dimension line, on the offset side, at a
                // readable angle.
                return new Texte((a + b) * 0.5 + c.Decalage.Unitaire * 1.6, c.Valeur, Maths.AngleLisible((b - a).Angle));
            }).ToList();
            // This must run after every text and cote exists, and before NordEtLegende, so the
            // legend is placed from the final extent.
            Disposition.Placer(_d.Textes, ancres, _r.TailleTexte, cotes);
            NordEtLegende();
        }

        /// <summary>Triangle de repère d'un BIAIS : départ A, arrivée B, repère E.</summary>
        private void Triangle(Arete a, V2 p, V2 q, V3 cote1, V3 cote2, double v1, double v2, double angleDeg)
        {
            V2 Exterieur(V2 x, V2 y, V2 oppose)
            {
                V2 n = (y - x).Unitaire.Normale;
                // The normal is chosen to point away from the triangle's third vertex.
                return n.Dot(oppose - (x + y) * 0.5) > 0 ? -n : n;
            }
            // Repère E : sommet du biais, au bout de la première composante du triangle
            V3 pas = DirectionSchema(a) * LongueurDessin(a);
            V3 c1, c2;
            // If either leg has a Z part, the split is horizontal then vertical; otherwise it is X
            // then Y. Either way it follows the schema step, not the model delta.
            if (cote2.Z != 0 || cote1.Z != 0) { c1 = new V3(pas.X, pas.Y, 0); c2 = new V3(0, 0, pas.Z); }
            else { c1 = new V3(pas.X, 0, 0); c2 = new V3(0, pas.Y, 0); }
            // Presentation builds the apex from the model point plus the model-frame leg. Schema
            // mode uses the placed 3D node plus the schema leg.
            V2 e = _o.Presentation
                ? _o.Projection(a.A.PointModele + cote1.TourneZ(_an.Rotation))
                : Projeter(_pos3[a.A] + c1);
            int t1 = AjouterTrait(p, e, StyleTrait.Fin);
            int t2 = AjouterTrait(e, q, StyleTrait.Fin);
            // There is one hatch per 1.6 units of the first leg. Example: a length of 8 gives n =
            // 5, and hatches at 1/5 to 4/5. Below 3.2 there are none.
            int n = (int)System.Math.Floor((e - p).Longueur / 1.6);
            for (int i = 1; i < n; i++)
                AjouterTrait(p + (e - p) * (i / (double)n), p + (q - p) * (i / (double)n), StyleTrait.Hachure);
            if ((e - p).Longueur > 0.5)
                AjouterCote(p, e, Exterieur(p, e, q), _r.DecalageCote, Mm(v1), t1, 0, t1, 1, a.A.Index, -1);
            if ((q - e).Longueur > 0.5)
                AjouterCote(e, q, Exterieur(e, q, p), _r.DecalageCote, Mm(v2), t2, 0, t2, 1, -1, a.B.Index);
            double rayon = System.Math.Min(9, 0.6 * System.Math.Min((e - p).Longueur, (q - p).Longueur));
            _d.CotesAngle.Add(new CoteAngle
            {
                Centre = p, Dir1 = (e - p).Unitaire, Dir2 = (q - p).Unitaire,
                Rayon = System.Math.Max(rayon, 3),
                Valeur = angleDeg.ToString("0.#", Fr) + "°",
                Trait1 = t1, Trait2 = _traitDe[a]
            });
        }

        /// <summary>
        /// Numérote et place les soudures, dans l'ordre de la nomenclature.
        /// </summary>
        private void Soudures()
        {
            // Ordre de la nomenclature, pour que la numérotation suive les repères.
            var rang = new Dictionary<long, int>();
            {
                int i = 0;
                // Ranks follow the traversal order. On each edge, end components are ranked before
                // its tubes.
                foreach (Arete a in OrdreParcours())
                {
                    foreach (Noeud n in new[] { a.A, a.B })
                        if (n.Composant != null && !rang.ContainsKey(n.Composant.Id)) rang[n.Composant.Id] = i++;
                    foreach (Composant t in a.Tubes)
                        if (!rang.ContainsKey(t.Id)) rang[t.Id] = i++;
                }
            }
            // Components met nowhere in the traversal rank last.
            int RangDe(Composant c) => rang.TryGetValue(c.Id, out int k) ? k : int.MaxValue;
            int num = 1;
            // Ordre = nomenclature : chaque repère regroupe les soudures liées à ses composants.
            foreach (Soudure s in _an.Soudures.OrderBy(s => System.Math.Min(RangDe(s.A), RangDe(s.B)))
                                              .ThenBy(s => System.Math.Max(RangDe(s.A), RangDe(s.B))))
            {
                s.Numero = num++;
                V2 p = PositionSoudure(s);
                if (!_o.Presentation)
                    _d.Symboles.Add(new Symbole("Soudure", p, 0));
                else
                    _d.Textes.Add(new Texte(p, "●", 0) { Bleu = true });
                _d.Textes.Add(new Texte(p + new V2(2.2, 2.2), "S" + s.Numero, 0) { Bleu = true, Alignement = Alignement.GaucheMilieu });
            }
            _d.NombreSoudures = num - 1;
        }

        /// <summary>
        /// Position de soudure portée par le tronçon qui contient ses composants.
        /// Sans tronçon, la soudure reste à l'axe du noeud de l'un de ses composants.
        /// </summary>
        private V2 PositionSoudure(Soudure s)
        {
            if (_o.Presentation) return _o.Projection(s.Position);
            foreach (Arete a in _an.Aretes)
            {
                // A weld belongs to an edge if either component is one of its tubes, or if both
                // are its two end components.
                bool dedans = a.Tubes.Contains(s.A) || a.Tubes.Contains(s.B) ||
                              (a.A.Composant != null && a.B.Composant != null &&
                               new[] { a.A.Composant, a.B.Composant }.Contains(s.A) &&
                               new[] { a.A.Composant, a.B.Composant }.Contains(s.B));
                if (!dedans) continue;
                // Le plus près sur l'axe, mais pas au ras d'un nœud.
                V3 dir = a.B.PointModele - a.A.PointModele;
                double l2 = dir.Dot(dir);
                // The weld is projected onto the model axis and clamped to [0, 1]. A zero-length
                // axis uses the midpoint.
                double u = l2 < 1e-9 ? 0.5 : Maths.Borner((s.Position - a.A.PointModele).Dot(dir) / l2, 0, 1);
                V2 pa = _pos[a.A], pb = _pos[a.B], dv = pb - pa;
                double longueur = dv.Longueur;
                // On edges longer than 4, the weld is kept at least 2 units from each node.
                // Example: length 10 limits u to [0.2, 0.8].
                if (longueur > 4) u = Maths.Borner(u, 2.0 / longueur, 1 - 2.0 / longueur);
                return pa + dv * u;
            }
            // With no matching node, the weld goes to the origin.
            Noeud n = _an.Noeuds.FirstOrDefault(x => x.Composant == s.A || x.Composant == s.B);
            return n == null ? V2.Zero : _pos[n];
        }

        /// <summary>Consigne de pente : arête hors Axe, avec une longueur en plan d'au moins 1,
        /// dont la pente dépasse le seuil de pente nulle.</summary>
        private bool APente(Arete a) =>
            a.Genre != Genre.Axe && a.Horizontale >= 1 && System.Math.Abs(a.Pente) * 100 > _r.PenteNulle;

        private static bool EstJonction(Noeud n) =>
            n.Nature == Nature.Coude || n.Nature == Nature.Te || n.Nature == Nature.Croix;

        /// <summary>Dénivelé d'un alignement : somme des tronçons simples (Δz signé) du même alignement.</summary>
        private double AlignementDz(Arete a) =>
            _an.Aretes.Where(x => x.Alignement == a.Alignement).Sum(x => x.Delta.Z);

        /// <summary>
        /// Composant en ligne : ni jonction ni bouchon.
        /// </summary>
        private static bool EnLigne(Noeud n) =>
            n.Composant != null &&
            n.Nature != Nature.Coude && n.Nature != Nature.Te && n.Nature != Nature.Croix &&
            n.Nature != Nature.Bouchon;

        /// <summary>
        /// Points caractéristiques de chaque tronçon : extrémités et,
        /// en mode détaillé, connecteurs des composants en ligne et des poses situés
        /// sur le tronçon, à 0,8 au moins des extrémités et l'un de l'autre.
        /// </summary>
        private void PreparerPointsDeCote()
        {
            foreach (Arete a in _an.Aretes)
            {
                V3 A = a.A.PointModele, B = a.B.PointModele;
                V3 d = B - A;
                double l2 = d.Dot(d), l = System.Math.Sqrt(l2);
                var pts = new List<(double t, V3 p)> { (0, A), (1, B) };
                void Ajout(V3 p)
                {
                    // Edges shorter than 1 keep only their two ends.
                    if (l < 1) return;
                    double t = (p - A).Dot(d) / l2;
                    // Points closer than 0.8 to either end are dropped.
                    if (t * l < 0.8 || (1 - t) * l < 0.8) return;
                    // Points more than 3 off the edge line are dropped. This is what picks, from
                    // all poses, those on this edge.
                    if ((A + d * t - p).Longueur > 3) return;  // pas sur la ligne du tronçon
                    pts.Add((t, p));
                }
                if (_r.CotesDetail)
                {
                    foreach (Noeud n in new[] { a.A, a.B })
                        if (EnLigne(n)) foreach (Connecteur c in n.Composant.Connecteurs) Ajout(c.Position);
                    foreach (Noeud n in _an.Poses)
                        foreach (Connecteur k in n.Composant.Connecteurs) Ajout(k.Position);
                }
                var ord = pts.OrderBy(x => x.t).ToList();
                var final = new List<V3>();
                foreach (var (_, p) in ord)
                    if (final.Count == 0 || (p - final[^1]).Longueur >= 0.8) final.Add(p);
                // The end is forced back to B, even if a nearby point survived instead. If A
                // equals B, the list is just [B] and gets no segment.
                final[^1] = B;
                _pts[a] = final;
            }
        }

        /// <summary>Projection 3D → iso d'un point d'axe de l'arête.</summary>
        private V2 Pos2(Arete a, V3 p)
        {
            if (_o.Presentation) return _o.Projection(p);
            V3 dir = a.B.PointModele - a.A.PointModele;
            double l2 = dir.Dot(dir);
            // A zero-length axis maps every point to A, unlike PositionSoudure, which uses the
            // midpoint.
            double u = l2 < 1e-9 ? 0 : Maths.Borner((p - a.A.PointModele).Dot(dir) / l2, 0, 1);
            return _pos[a.A] + (_pos[a.B] - _pos[a.A]) * u;
        }

        private (int trait, int fin) Accroche(V3 p)
        {
            foreach (var (ap, tr, fn) in _accroches)
                if ((ap - p).Longueur < 0.6) return (tr, fn);
            return (-1, 0);
        }

        /// <summary>Méthode de cotation (« longueurs cotées ») : distance
        /// réelle entre les points cotés, ou longueur mesurée en plan (plate, réductrice).</summary>
        private double Mesure(V3 a, V3 b, bool pente)
        {
            V3 d = b - a;
            // Only the exact string "Reelle" gives true length. Any other value measures the
            // horizontal length on slopes.
            if (pente && _r.CoteEnPente != "Reelle")
                return d.TourneZ(-_an.Rotation).Horizontale;
            return d.Longueur;
        }

        /// <summary>
        /// Chaîne de cotes sur un alignement : une cote entre chaque paire de points
        /// caractéristiques CONSÉCUTIFS, d'une extrémité à l'autre.
        /// </summary>
        private int CotesEnChaine(List<Arete> aretes)
        {
            var voisins = new Dictionary<Noeud, List<Arete>>();
            foreach (Arete a in aretes)
                foreach (Noeud n in new[] { a.A, a.B })
                {
                    if (!voisins.TryGetValue(n, out var l)) voisins[n] = l = new();
                    l.Add(a);
                }
            // Le parcours démarre en bout de chaîne et s'ARRÊTE là où il ne trouve
            // plus de tronçon non vu.
            var extremites = voisins.Where(kv => kv.Value.Count == 1).Select(kv => kv.Key).ToList();
            // With no end node, as in a closed loop, the walk starts at the first edge's A.
            Noeud depart = extremites.FirstOrDefault() ?? aretes[0].A, fin = depart;
            var suite = new List<(V3 p, Arete a)>();
            var vues = new HashSet<Arete>();
            Noeud ici = depart;
            var centres = new HashSet<V3>();   // brides/manchons d'un alignement central
            while (true)
            {
                // At each node the first unseen edge is taken. At a branch only one path is
                // followed, and the walk stops when no unseen edge is left.
                Arete a = voisins[ici].FirstOrDefault(x => !vues.Contains(x));
                if (a == null) break;
                vues.Add(a);
                // Points are reversed when the edge is walked from B, so the chain runs in walking
                // order.
                List<V3> pp = a.A == ici ? _pts[a] : _pts[a].AsEnumerable().Reverse().ToList();
                foreach (V3 p in pp)
                    if (suite.Count == 0 || (suite[^1].p - p).Longueur >= 0.6) suite.Add((p, a));
                ici = a.Autre(ici);
                // Only nodes with exactly two edges in this alignment count as centres. Their
                // point is removed below, so one cote spans across them.
                bool brideCentre = (_r.CotesDetail
                    ? EnLigne(ici)
                    : ici.Nature == Nature.Bride || ici.Nature == Nature.Manchon)
                    && voisins[ici].Count == 2;
                if (brideCentre) centres.Add(ici.PointModele);
            }
            fin = ici;
            // Les points d'un centre ne reçoivent pas de cote : les extrémités de la
            // chaîne restent cotées.
            var points = suite.Where((x, i) => i == 0 || i == suite.Count - 1 ||
                !centres.Any(c => (c - x.p).Longueur < 0.6)).ToList();
            // One sloped edge makes the whole alignment follow the slope measuring rule.
            bool parPente = aretes.Any(a => a.Genre == Genre.Pente);
            int nb = 0;
            for (int i = 0; i + 1 < points.Count; i++)
            {
                var (p1, a1) = points[i];
                var (p2, a2) = points[i + 1];
                V2 v1 = Pos2(a1, p1), v2 = Pos2(a2, p2);
                var (t1, f1) = Accroche(p1);
                var (t2, f2) = Accroche(p2);
                double l = Mesure(p1, p2, parPente);
                // Segments shorter than 0.5 in real length get no cote and do not count.
                if (l < 0.5) continue;
                // Cote de longueur nulle à l'écran : repli sur la direction du tronçon porteur.
                if ((v2 - v1).Longueur < 1e-6)
                    v2 = v1 + (Pos2(a2, a2.B.PointModele) - Pos2(a2, a2.A.PointModele)).Unitaire * 0.01;
                AjouterCote(v1, v2, NormaleExterieure(v1, v2), _r.DecalageCote, Mm(l), t1, f1, t2, f2,
                            depart.Index, fin.Index, p1, p2);
                nb++;
            }
            return nb;
        }

        private void CoteTotale(List<Arete> aretes)
        {
            var degre = new Dictionary<Noeud, int>();
            foreach (Arete a in aretes)
                foreach (Noeud n in new[] { a.A, a.B })
                    degre[n] = degre.TryGetValue(n, out int d) ? d + 1 : 1;
            var bouts = degre.Where(kv => kv.Value == 1).Select(kv => kv.Key).ToList();
            // Only simple chains with exactly two ends get a total. Branches and loops get none.
            if (bouts.Count != 2) return;
            Noeud b1 = bouts[0], b2 = bouts[1];
            V2 q1 = _pos[b1], q2 = _pos[b2];
            // The same slope rule as the chain applies, so the total matches the sum of the chain
            // cotes.
            double total = aretes.Sum(a => a.Genre == Genre.Pente && _r.CoteEnPente != "Reelle" ? a.Horizontale : a.Longueur);
            var (at1, af1) = Accroche(b1.PointModele);
            var (at2, af2) = Accroche(b2.PointModele);
            // The 2.2× offset keeps the total outside the chain cotes.
            AjouterCote(q1, q2, NormaleExterieure(q1, q2), _r.DecalageCote * 2.2, Mm(total), at1, af1, at2, af2, b1.Index, b2.Index, b1.PointModele, b2.PointModele);
        }

        private void SymboleNoeud(Noeud n)
        {
            V2 p = _pos[n];
            // Orientation = direction du premier tronçon de longueur visible : une
            // tangente nulle est refusée.
            double dir = 0;
            // Edges whose far end is within 0.1 on screen are ignored for orientation. With none
            // left, the angle stays at 0.
            Arete premiere = n.Aretes.FirstOrDefault(a => (_pos[a.Autre(n)] - p).Longueur > 0.1);
            if (premiere != null) dir = (_pos[premiere.Autre(n)] - p).Angle;

            if (n.Nature == Nature.Extremite)
            {
                if (!_o.Presentation)
                    _d.Symboles.Add(new Symbole(n.Suite ? "Suite" : "Extremite", p, dir));
                if (n.Suite)
                {
                    // The text goes beyond the end, opposite its first edge. With no edge, it goes
                    // to the right.
                    V2 e = premiere != null ? (p - _pos[premiere.Autre(n)]).Unitaire : new V2(1, 0);
                    string bloc = n.SuiteVers.HasValue ? _o.Renvoi?.Invoke(n.SuiteVers.Value) : null;
                    string txt = bloc ?? ("SUITE" + (n.SuiteVers.HasValue ? $" (élt {n.SuiteVers})" : ""));
                    // Half-width is about 0.6 text size per character. Example: 10 characters at
                    // size 2.5 give 7.5, so the centre sits 11.5 from the node.
                    double demi = txt.Length * _r.TailleTexte * 0.3;
                    _d.Textes.Add(new Texte(p + e * (4 + demi), txt, Maths.AngleLisible(e.Angle)) { Renvoi = true });
                }
                return;
            }
            string sym = Symboles.Pour(n.Nature);
            if (sym == null) return;

            // Réduction : orientée vers le tronçon du petit diamètre.
            if (n.Nature == Nature.Reduction && n.Composant != null && n.Composant.Connecteurs.Count == 2)
            {
                // The largest diameter is taken as the large end, the first on ties. The other
                // connector is the small end.
                Connecteur gros = n.Composant.Connecteurs.OrderByDescending(k => k.Diametre).First();
                Connecteur petit = n.Composant.Connecteurs.First(k => k != gros);
                // The small side is the edge whose far component, or one of whose tubes, has the
                // small connector's target id.
                Arete axe = n.Aretes.FirstOrDefault(a =>
                    a.Autre(n).Composant != null && petit.VersComposant is long c &&
                    (a.Autre(n).Composant.Id == c || a.Tubes.Any(t => t.Id == c)));
                if (axe != null) dir = (_pos[axe.Autre(n)] - p).Angle;
                else if (premiere != null) dir = (_pos[premiere.Autre(n)] - p).Angle;
            }

            if (!_o.Presentation)
                _d.Symboles.Add(new Symbole(sym, p, dir, n.Composant?.Id ?? 0) { Designation = n.Composant?.Designation ?? "" });

            // Côté du repère : normale à la direction, tournée vers l'extérieur du dessin.
            V2 exterieur = (p - _centre).Longueur > 1 ? (p - _centre).Unitaire : new V2(0, 1);
            V2 n2 = V2.Polaire(dir).Normale;
            if (n2.Dot(exterieur) < 0) n2 = -n2;

            switch (n.Nature)
            {
                case Nature.Reduction:
                    {
                        string diams = $"{DN(n.DiametreMax)}×{System.Math.Round(n.DiametreMin)}" + (n.Excentrique ? " exc." : "");
                        _d.Textes.Add(new Texte(p - n2 * 5.5, diams, Maths.AngleLisible(dir)));
                    }
                    break;
                case Nature.Coude:
                    // BIAIS dessiné : l'angle est déjà coté sur le triangle — pas de doublon.
                    bool biaise = n.Aretes.Any(a => a.Genre == Genre.BiaisPlan || a.Genre == Genre.BiaisVertical || a.Genre == Genre.Biais3D);
                    // Angles within 1° of 90, and those of 1° or less, are not written.
                    if (System.Math.Abs(n.AngleCoude - 90) > 1 && n.AngleCoude > 1 && !biaise)
                        _d.Textes.Add(new Texte(p - n2 * 4, n.AngleCoude.ToString("0.#", Fr) + "°", 0) { Rouge = true });
                    break;
                case Nature.Accessoire:
                    // « ? » : composant reconnu mais non modélisable
                    _d.Textes.Add(new Texte(p, "?", 0));
                    break;
            }
            _coteRepere[n] = n2;
            // Repères des coudes et brides selon le réglage
            bool repereJoint = _r.ReperesCoudesBrides || (n.Nature != Nature.Coude && n.Nature != Nature.Bride);
            if (n.Repere > 0 && repereJoint)
                // Même numérotation que la nomenclature/débit
                _d.Textes.Add(new Texte(p + n2 * 11, TexteRepere(n.Repere, _d.Nomenclature.Count), 0) { Cadre = true });
        }

        /// <summary>Cote des niveaux Z axe : extrémités + bouts de pente et de biais vertical.</summary>
        private void Niveaux()
        {
            var aCoter = new HashSet<Noeud>();
            foreach (Noeud n in _an.Noeuds.Where(n => n.Nature == Nature.Extremite)) aCoter.Add(n);
            foreach (Arete a in _an.Aretes)
            {
                // Axis edges that are vertical (Δz over 0.5, plan length under 1) get levels at
                // their ends.
                bool cotee = a.Genre == Genre.Axe && System.Math.Abs(a.Delta.Z) > 0.5 && a.Horizontale < 1;
                if (!(_an.EnPente(a) || cotee || a.Genre == Genre.BiaisVertical || a.Genre == Genre.Biais3D)) continue;
                foreach (Noeud n in new[] { a.A, a.B })
                    // Un noeud de passage au milieu du même alignement n'est pas coté.
                    if (n.Aretes.Count == 2 && n.Aretes.All(x => x.Alignement == a.Alignement)) continue;
                    else aCoter.Add(n);
            }
            foreach (Noeud n in aCoter)
            {
                V2 p = _pos[n];
                V2 dx;
                // The level goes on the side opposite the repère label.
                if (_coteRepere.TryGetValue(n, out V2 e)) dx = -e * 5;
                else
                {
                    V2 d = (p - _centre).Longueur > 1 ? (p - _centre).Unitaire : new V2(1, 0);
                    dx = new V2(d.X >= 0 ? 3 : -3, -3.5);
                }
                // The text is pushed a further 6 horizontally, away from the node, in the same
                // direction as dx.
                _d.Textes.Add(new Texte(p + dx + new V2(System.Math.Sign(dx.X) * 6, 0), "Z axe " + Niveau(n.Point.Z), 0) { Rouge = true });
            }
        }

        /// <summary>
        /// Symbole Flèche du Nord + légende + titre.
        /// </summary>
        private void NordEtLegende()
        {
            var (bas, haut) = _d.Etendue();
            // Schema mode undoes the drawing rotation, so the arrow shows model north.
            V2 dNord = _o.Presentation
                ? (_o.Projection(V3.AxeY * 1000) - _o.Projection(V3.Zero)).Unitaire
                : (Projeter(V3.AxeY.TourneZ(-_an.Rotation)) - Projeter(V3.Zero)).Unitaire;
            // The arrow sits above the drawing's top-left corner.
            var o = new V2(bas.X - 4, haut.Y + 14);
            if (_r.FlecheNord)
            {
                _d.Symboles.Add(new Symbole("Nord", o, dNord.Angle));
                _d.Textes.Add(new Texte(o + dNord * 9, "N", 0));
            }
            if (!_o.Cartouche) return;  // pas de cartouche demandé
            // The title block starts 20 right of the drawing extent.
            double w = haut.X + 20;
            double y = haut.Y + 14;
            var lignes = new List<string> { "ISOMÉTRIQUE — " + _an.Reseau.Nom,
                "Non à l'échelle · cotes en mm entre points d'axe" };
            if (_an.Rotation != 0) lignes.Add("Axes du dessin tournés de " + (_an.Rotation / System.Math.PI * 180).ToString("0.#", Fr) + "° / modèle");
            var systemes = _an.Reseau.Composants.Select(c => c.Systeme).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            if (systemes.Count > 0) lignes.Add("Système : " + string.Join(", ", systemes));
            y = Bloc(w, y, lignes, 3.2);
            if (_o.Tableaux)
            {
                Tableaux.NomenclatureEtDebit(_d, new V2(w, y - 4), _r.TailleTexte);
            }
            else
            {
                Bloc(w, y - 4, ["Nomenclatures Revit :", _an.Reseau.Nom + " - Nomenclature", _an.Reseau.Nom + " - Débit des tubes"]);
            }
        }

        /// <summary>Bloc de repères texte. Taille réglable, sinon taille de texte des réglages.</summary>
        private double Bloc(double x, double y, IList<string> lignes, double taille = 0)
        {
            _d.Textes.Add(new Texte(new V2(x, y), string.Join("\n", lignes), 0)
            { Alignement = Alignement.Gauche, Taille = taille });
            // The line height is 1.7 × size. Example: 4 lines at 3.2 move y down by 21.76.
            double h = ((taille > 0 ? taille : _r.TailleTexte) * 1.7);
            return y - lignes.Count * h;
        }

        /// <summary>Numérote les tubes (repères T001…) et remplit le débit, dans l'ordre
        /// du PARCOURS, pas dans l'ordre de _an.Tubes.</summary>
        private Dictionary<long, string> NumeroterTubes()
        {
            var rep = new Dictionary<long, string>();
            int i = 1;
            // Padding uses the count of distinct tube ids. Example: 12 tubes give T01 to T12.
            int nTubes = _an.Aretes.SelectMany(a => a.Tubes).Select(t => t.Id).Distinct().Count();
            foreach (Arete a in OrdreParcours())
                foreach (Composant t in a.Tubes)
                    if (!rep.ContainsKey(t.Id))
                    {
                        string r = "T" + TexteRepere(i++, nTubes);
                        rep[t.Id] = r;
                        var cs = t.Connecteurs;
                        // The length is the distance between the first two connectors, or 0 with
                        // fewer.
                        double l = cs.Count >= 2 ? (cs[0].Position - cs[1].Position).Longueur : 0;
                        _d.Debit.Add(new LigneDebit
                        {
                            Repere = r,
                            Id = t.Id,
                            Longueur = l,
                            Designation = t.Designation,
                            DN = DN(t.DiametreNominal > 0 ? t.DiametreNominal : cs.Count > 0 ? cs[0].Diametre : 0)
                        });
                    }
            return rep;
        }

        /// <summary>
        /// Nomenclature : regroupe par nature + famille + type + taille —
        /// deux clapets de types différents restent deux repères distincts.
        /// </summary>
        private void NumeroterComposants()
        {
            var cles = new Dictionary<string, LigneNomenclature>();
            // Ordre du PARCOURS depuis l'extrémité de départ, pas l'ordre de collecte.
            foreach (Noeud n in OrdreNoeuds().Concat(_an.Poses))
            {
                Composant c = n.Composant;
                if (c == null) continue;
                // Nodes with the same nature, family, type and size share one line. Poses come
                // after the traversal nodes, so they get later repères.
                string cle = n.Nature + "|" + c.Famille + "|" + c.Type + "|" + c.Taille;
                if (!cles.TryGetValue(cle, out LigneNomenclature l))
                {
                    l = new LigneNomenclature
                    {
                        Repere = cles.Count + 1,
                        Nature = Libelle(n.Nature),
                        Designation = c.Designation,
                        Taille = c.Taille
                    };
                    cles[cle] = l;
                    _d.Nomenclature.Add(l);
                }
                l.Quantite++;
                l.Ids.Add(c.Id);
                n.Repere = l.Repere;
            }
        }

        /// <summary>Texte d'un repère : sur deux chiffres à partir de 10 repères,
        /// sur trois à partir de 100.</summary>
        public static string TexteRepere(int r, int nombre) =>
            r.ToString(nombre >= 100 ? "000" : nombre >= 10 ? "00" : "0");

        private IEnumerable<Noeud> OrdreNoeuds()
        {
            var vus = new HashSet<Noeud>();
            foreach (Arete a in OrdreParcours())
                foreach (Noeud n in new[] { a.A, a.B })
                    if (vus.Add(n)) yield return n;
            // Nodes reached by no edge are appended after the traversal.
            foreach (Noeud n in _an.Noeuds)
                if (vus.Add(n)) yield return n;
        }

        /// <summary>
        /// Parcours en largeur depuis les extrémités, les plus basses d'abord.
        /// </summary>
        private IEnumerable<Arete> OrdreParcours()
        {
            var vues = new HashSet<Arete>();
            var vus = new HashSet<Noeud>();
            // Extremities come first, lowest Z, then X. Each enumeration walks the graph again.
            foreach (Noeud depart in _an.Noeuds.OrderBy(n => n.Nature == Nature.Extremite ? 0 : 1)
                                               .ThenBy(n => n.Point.Z).ThenBy(n => n.Point.X))
            {
                if (vus.Contains(depart)) continue;
                var file = new Queue<Noeud>();
                file.Enqueue(depart); vus.Add(depart);
                while (file.Count > 0)
                {
                    Noeud n = file.Dequeue();
                    foreach (Arete a in n.Aretes)
                    {
                        // Each edge is yielded once, the first time it is seen from either end.
                        if (vues.Add(a)) yield return a;
                        Noeud autre = a.Autre(n);
                        if (vus.Add(autre)) file.Enqueue(autre);
                    }
                }
            }
        }

        /// <summary>
        /// Natures not listed fall back to the enum name.
        /// </summary>
        public static string Libelle(Nature n) => n switch
        {
            Nature.Coude => "Coude",
            Nature.Te => "Té",
            Nature.Croix => "Croix",
            Nature.Reduction => "Réduction",
            Nature.Vanne => "Vanne",
            Nature.Filtre => "Filtre",
            Nature.Clapet => "Clapet",
            Nature.Bride => "Bride",
            Nature.Manchon => "Manchon",
            Nature.Bouchon => "Bouchon",
            Nature.Accessoire => "Accessoire (?)",
            _ => n.ToString()
        };
    }
}
