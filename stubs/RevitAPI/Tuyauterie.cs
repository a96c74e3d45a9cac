// Stand-in for the Revit API (RevitAPI.dll): piping — pipes, their types, segments and sizes; fittings and accessories;
// connectors and their joints; levels, materials; assemblies made of them.
using System.Globalization;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0 }
}

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainPiping = 3 }
    public enum ConnectorType { End = 1, Physical = 3 } // Physical = End | Curve, as in Revit
    public enum PartType { Undefined, Elbow, Tee, Transition, ValveNormal } // the add-in reads the names

    public partial class Transform
    {
        internal Transform() { }
        public XYZ BasisZ { get; internal set; }
    }

    // Connecteur d'un tuyau (à l'une de ses extrémités : Id 0 au début, 1 à la fin) ou d'une instance de famille
    // (défini dans le repère de l'instance : il suit ses déplacements).
    public partial class Connector
    {
        internal Connector() { }
        internal Element Proprio;
        internal XYZ Local = XYZ.Origine, AxeLocal = XYZ.BasisX;
        internal double Rayon;
        internal readonly List<Connector> Liens = new();

        public int Id { get; internal set; }
        public Element Owner => Proprio;
        /// <summary>
        /// Fixed value in this stub: every connector reports the piping domain. Revit connectors
        /// can also belong to HVAC, electrical or other domains.
        /// </summary>
        public Domain Domain => Domain.DomainPiping;
        /// <summary>
        /// Fixed value in this stub: every connector reports End. In Revit the type depends on the
        /// connector, for example Curve or Logical.
        /// </summary>
        public ConnectorType ConnectorType => ConnectorType.End;
        public XYZ Origin => Proprio is MEPCurve m ? (Id == 0 ? m.Debut : m.Fin) : ((FamilyInstance)Proprio).VersModele(Local, true);
        /// <summary>
        /// Only BasisZ is filled in, so Origin, BasisX and BasisY of this transform are null. A
        /// Revit connector's coordinate system sets all of them.
        /// </summary>
        public Transform CoordinateSystem => new() { BasisZ = Sortie() }; // Z : la direction sortante
        public double Radius => Proprio is MEPCurve m ? m.Diameter / 2 : Rayon;
        public ConnectorSet AllRefs => new(Liens);
        internal bool IsConnected => Liens.Count > 0;

        // Branche les deux côtés ; un côté sans système prend celui de l'autre.
        public void ConnectTo(Connector connector)
        {
            if (connector == null || connector.Proprio == Proprio || Liens.Contains(connector)) throw new ArgumentException("The connectors cannot be connected.");
            Liens.Add(connector);
            connector.Liens.Add(this);
            Proprio.Document?.Noter(() => { Liens.Remove(connector); connector.Liens.Remove(this); });
            Parameter a = Proprio.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM), b = connector.Proprio.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
            if (!a.HasValue) a.Set(b.AsString()); else if (!b.HasValue) b.Set(a.AsString());
        }

        // Direction sortante, unitaire.
        XYZ Sortie()
        {
            var v = Proprio is MEPCurve m ? (Id == 0 ? m.Debut - m.Fin : m.Fin - m.Debut) : ((FamilyInstance)Proprio).VersModele(AxeLocal, false);
            return v.Fois(1 / v.Norme());
        }
    }

    public partial class ConnectorSet : System.Collections.IEnumerable
    {
        readonly List<Connector> _liste;
        internal ConnectorSet(IEnumerable<Connector> connecteurs) { _liste = connecteurs.ToList(); }
        public System.Collections.IEnumerator GetEnumerator() => _liste.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        internal ConnectorManager() { }
        internal readonly List<Connector> Liste = new();
        public ConnectorSet Connectors => new(Liste);
        public Connector Lookup(int index) => Liste.FirstOrDefault(c => c.Id == index) ?? throw new ArgumentException("No connector with this id.");
    }

    public abstract partial class MEPModel
    {
        internal MEPModel() { }
        public ConnectorManager ConnectorManager { get; internal set; }
    }

    public partial class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting() { }
        public PartType PartType { get; internal set; }
    }

    // HostObject dans Revit. Le diamètre est le paramètre RBS_PIPE_DIAMETER_PARAM : les connecteurs le suivent.
    public partial class MEPCurve : Element
    {
        internal MEPCurve() => Equiper();
        internal XYZ Debut, Fin;
        public ConnectorManager ConnectorManager { get; private set; }

        // Régler le diamètre règle aussi la taille affichée et, d'après la taille du segment, les diamètres extérieur et intérieur.
        public double Diameter
        {
            get => get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();
            set
            {
                if (value <= 0) throw new ArgumentException("The diameter must be positive.");
                get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(value);
                get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE).Set(Taille(new[] { value }));
                if ((this as Pipe)?.PipeSegment?.GetSizes().FirstOrDefault(s => Math.Abs(s.NominalDiameter - value) < 1e-9) is { } t)
                {
                    get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).Set(t.OuterDiameter);
                    get_Parameter(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM).Set(t.InnerDiameter);
                }
            }
        }

        internal static string Taille(IEnumerable<double> diametres) =>
            string.Join("-", diametres.Select(d => Math.Round(d * 304.8).ToString(CultureInfo.InvariantCulture) + " mmø"));
        void Equiper()
        {
            ConnectorManager = new ConnectorManager();
            for (int i = 0; i < 2; i++) ConnectorManager.Liste.Add(new Connector { Proprio = this, Id = i });
        }
        internal override BoundingBoxXYZ Boite() => BoundingBoxXYZ.De(new[] { Debut, Fin });
        internal override void Transformer(Func<XYZ, XYZ> point, Func<XYZ, XYZ> vecteur) { Debut = point(Debut); Fin = point(Fin); }
        internal override Element Cloner() { var c = (MEPCurve)base.Cloner(); c.Equiper(); return c; }
    }

    public partial class MEPCurveType : ElementType { internal MEPCurveType() { } }
    public partial class MEPSystemType : ElementType { internal MEPSystemType() { } }
    public partial class Level : Element { internal Level() { } }

    public partial class Material : Element
    {
        internal Material() { }
        public static ElementId Create(Document document, string name)
        {
            Noms.Verifier(name);
            if (document.Tous.OfType<Material>().Any(m => m.Name == name)) throw new ArgumentException($"The material name \"{name}\" is already in use.");
            return document.Ajouter(new Material { NomBrut = name }).Id;
        }
    }

    public partial class MEPSize
    {
        /// <summary>
        /// The usedInSizeLists and usedInSizing arguments are ignored here, while Revit keeps them
        /// on the size. The three diameters can be read only from inside this assembly.
        /// </summary>
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter; InnerDiameter = innerDiameter; OuterDiameter = outerDiameter;
        }
        internal double NominalDiameter { get; }
        internal double InnerDiameter { get; }
        internal double OuterDiameter { get; }
    }

    public partial class Segment : Element
    {
        internal Segment() { }
        internal List<MEPSize> Tailles = new();
        public ElementId MaterialId { get; internal set; }
        internal ICollection<MEPSize> GetSizes() => Tailles.ToList();
    }

    public partial class FamilySymbol
    {
        internal List<(XYZ Origine, XYZ Axe, double Rayon)> Connecteurs = new();
        // Stand-in only: what the family defines (in Revit, its connector elements and its part type), in the family's frame.
        public PartType PartType { get; set; }
        public void AddPipeConnector(XYZ origin, XYZ direction, double radius) =>
            Connecteurs.Add((origin ?? throw new ArgumentNullException(nameof(origin)), direction.Fois(1 / direction.Norme()), radius));
        internal override Element Cloner() { var c = (FamilySymbol)base.Cloner(); c.Connecteurs = Connecteurs.ToList(); return c; }
    }

    public partial class FamilyInstance
    {
        internal MEPModel ModeleMEP;
        public MEPModel MEPModel => ModeleMEP;

        // Du repère de l'instance au modèle : le stand-in ne garde que sa direction, l'instance tourne autour de la verticale.
        internal XYZ VersModele(XYZ v, bool point)
        {
            var r = v.Tourne(XYZ.BasisZ, Math.Atan2(Direction.Y, Direction.X));
            return point ? Position + r : r;
        }

        internal void Equiper(PartType genre, IEnumerable<(XYZ Origine, XYZ Axe, double Rayon)> connecteurs)
        {
            ModeleMEP = new MechanicalFitting { PartType = genre, ConnectorManager = new ConnectorManager() };
            foreach (var (o, a, r) in connecteurs)
                ModeleMEP.ConnectorManager.Liste.Add(new Connector { Proprio = this, Id = ModeleMEP.ConnectorManager.Liste.Count + 1, Local = o, AxeLocal = a, Rayon = r });
            get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE).Set(MEPCurve.Taille(ModeleMEP.ConnectorManager.Liste.Select(c => c.Rayon * 2)));
        }

        internal override Element Cloner()
        {
            var c = (FamilyInstance)base.Cloner();
            if (ModeleMEP is MechanicalFitting m) c.Equiper(m.PartType, m.ConnectorManager.Liste.Select(k => (k.Local, k.AxeLocal, k.Rayon)));
            return c;
        }
    }

    public partial class AssemblyInstance
    {
        // Les membres : des éléments du modèle hors de tout assemblage ; la catégorie de nom est celle de l'un d'eux.
        public static AssemblyInstance Create(Document document, ICollection<ElementId> assemblyMemberIds, ElementId namingCategoryId)
        {
            var membres = (assemblyMemberIds ?? throw new ArgumentNullException(nameof(assemblyMemberIds)))
                .Select(id => document.GetElement(id) ?? throw new ArgumentException("An element does not exist in the document.")).ToList();
            if (membres.Count == 0 || membres.Any(m => m is ElementType || m.OwnerViewId != ElementId.InvalidElementId || m.AssemblyInstanceId != ElementId.InvalidElementId))
                throw new ArgumentException("The elements cannot be assembled.");
            if (!membres.Any(m => m.Category?.Id == namingCategoryId)) throw new ArgumentException("namingCategoryId is not the category of a member.");
            var asm = document.Ajouter(new AssemblyInstance
            {
                Category = document.Settings.Categories[BuiltInCategory.OST_Assemblies], Membres = membres.Select(m => m.Id).ToList(),
                NomBrut = Noms.Suivant(document.Tous.OfType<AssemblyInstance>().Select(a => a.Name), "Assembly "),
            });
            foreach (var m in membres) { m.AssemblyInstanceId = asm.Id; document.Noter(() => m.AssemblyInstanceId = ElementId.InvalidElementId); }
            return asm;
        }
    }

    public partial class TextNote
    {
        public string Text => Texte;
    }

    public partial class Document
    {
        // Ce que le gabarit par défaut tient pour la tuyauterie : un type de tube, un type de système, un niveau.
        void GabaritTuyauterie()
        {
            Ajouter(new PipeType { Category = Settings.Categories[BuiltInCategory.OST_PipeCurves], NomFamille = "Pipe Types", NomBrut = "Standard" });
            Ajouter(new PipingSystemType { NomFamille = "Piping System", NomBrut = "Domestic Cold Water" });
            Ajouter(new Level { NomBrut = "Level 1" });
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : MEPCurve
    {
        internal Pipe() { }
        public PipeType PipeType { get => Document?.GetElement(TypeId) as PipeType; set => TypeId = (value ?? throw new ArgumentNullException(nameof(value))).Id; }
        // Le segment : le paramètre RBS_PIPE_SEGMENT_PARAM (réglé avant le diamètre).
        public PipeSegment PipeSegment => Document?.GetElement(get_Parameter(BuiltInParameter.RBS_PIPE_SEGMENT_PARAM).AsElementId()) as PipeSegment;

        // Un tube neuf mesure un pouce de diamètre et porte le système « <type de système> 1 ».
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var systeme = document.GetElement(systemTypeId) as PipingSystemType ?? throw new ArgumentException("systemTypeId is not a piping system type.");
            if (document.GetElement(pipeTypeId) is not Autodesk.Revit.DB.Plumbing.PipeType) throw new ArgumentException("pipeTypeId is not a pipe type.");
            if (document.GetElement(levelId) is not Level) throw new ArgumentException("levelId is not a level.");
            Line.CreateBound(startPoint, endPoint);
            var p = document.Ajouter(new Pipe { Category = document.Settings.Categories[BuiltInCategory.OST_PipeCurves], TypeId = pipeTypeId, Debut = startPoint, Fin = endPoint });
            p.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM).Set(systeme.Name + " 1");
            p.Diameter = 1.0 / 12;
            return p;
        }
    }

    public partial class PipeType : MEPCurveType { internal PipeType() { } }
    public partial class FlexPipeType : MEPCurveType { internal FlexPipeType() { } }
    public partial class PipingSystemType : MEPSystemType { internal PipingSystemType() { } }

    public partial class FlexPipe : MEPCurve
    {
        internal FlexPipe() { }
        public FlexPipeType FlexPipeType => Document?.GetElement(TypeId) as FlexPipeType;
    }

    public partial class PipeScheduleType : ElementType
    {
        internal PipeScheduleType() { }
        public static PipeScheduleType Create(Document document, string name)
        {
            var s = new PipeScheduleType { NomFamille = "Pipe Schedule Type" };
            VerifierNom(document, s, name);
            s.NomBrut = name;
            return document.Ajouter(s);
        }
    }

    // Un segment : un matériau, un schedule, et ses tailles ; il porte le nom « matériau - schedule ».
    public partial class PipeSegment : Segment
    {
        internal PipeSegment() { }
        public ElementId ScheduleTypeId { get; internal set; }
        public static PipeSegment Create(Document document, ElementId MaterialId, ElementId ScheduleId, ICollection<MEPSize> sizeSet)
        {
            var m = document.GetElement(MaterialId) as Material ?? throw new ArgumentException("MaterialId is not a material.");
            var s = document.GetElement(ScheduleId) as PipeScheduleType ?? throw new ArgumentException("ScheduleId is not a pipe schedule type.");
            if (sizeSet == null || sizeSet.Count == 0) throw new ArgumentException("A segment needs sizes.");
            return document.Ajouter(new PipeSegment { MaterialId = MaterialId, ScheduleTypeId = ScheduleId, Tailles = sizeSet.ToList(), NomBrut = m.Name + " - " + s.Name });
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        // Une instance d'une famille à connecteurs (vanne, accessoire) a les connecteurs que sa famille définit.
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            if (symbol == null || _doc.GetElement(symbol.Id) != symbol) throw new ArgumentException("The symbol is not in the document.");
            if (!symbol.IsActive) throw new ArgumentException("The symbol is not active.");
            var fi = _doc.Ajouter(new FamilyInstance { Category = symbol.Category, TypeId = symbol.Id, Position = location ?? throw new ArgumentNullException(nameof(location)) });
            if (symbol.Connecteurs.Count > 0) fi.Equiper(symbol.PartType, symbol.Connecteurs);
            return fi;
        }

        /// <summary>
        /// The fitting family is found by a fixed family name and created when missing. Revit
        /// instead takes the fitting from the pipe type's routing preferences and fails when none
        /// is set.
        /// </summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => Raccord(PartType.Elbow, "Coude", connector1, connector2);
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) => Raccord(PartType.Tee, "Té", connector1, connector2, connector3);
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) => Raccord(PartType.Transition, "Réduction", connector1, connector2);

        // Le raccord se pose sur les connecteurs qu'il joint : en face de chacun, un connecteur de même rayon, branché des deux côtés.
        // Sa famille (type « Standard ») est chargée au besoin.
        FamilyInstance Raccord(PartType genre, string famille, params Connector[] joints)
        {
            if (joints.Any(c => c == null || c.Owner.Document != _doc || c.IsConnected) || joints.Select(c => c.Owner.Id).Distinct().Count() < joints.Length)
                throw new ArgumentException("The connectors cannot be joined by a fitting.");
            var symbole = _doc.Tous.OfType<FamilySymbol>().FirstOrDefault(s => s.FamilyName == famille && s.Category?.BuiltInCategory == BuiltInCategory.OST_PipeFitting)
                          ?? FamilySymbol.Create(_doc, famille, "Standard", BuiltInCategory.OST_PipeFitting);
            // The fitting is placed at the mean of the joined connector origins, and the pipes are
            // neither moved nor trimmed. In Revit, creating a fitting adjusts the pipe ends to
            // meet it.
            var centre = joints.Aggregate(XYZ.Origine, (s, c) => s + c.Origin).Fois(1.0 / joints.Length);
            var fi = _doc.Ajouter(new FamilyInstance { Category = symbole.Category, TypeId = symbole.Id, Position = centre });
            fi.Equiper(genre, joints.Select(c => (c.Origin - centre, c.CoordinateSystem.BasisZ.Fois(-1), c.Radius)));
            for (int i = 0; i < joints.Length; i++) fi.ModeleMEP.ConnectorManager.Liste[i].ConnectTo(joints[i]);
            return fi;
        }
    }
}
