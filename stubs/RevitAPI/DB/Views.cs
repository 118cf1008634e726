// Parte del sustituto de la API de Revit: vistas, plantas, planos, tipos de vista y notas de texto.
namespace Autodesk.Revit.DB;

public class View : Element
{
    internal View(ViewType tipo)
    {
        ViewType = tipo;
        Bic = BuiltInCategory.OST_Views;
        Valores[BuiltInParameter.VIEW_SCALE] = 100;
        Valores[BuiltInParameter.VIEW_TEMPLATE] = ElementId.InvalidElementId;
    }

    public ViewType ViewType { get; }
    public bool IsTemplate { get; internal set; }

    public int Scale
    {
        get => Leer<int>(BuiltInParameter.VIEW_SCALE);
        // Any integer is stored here, zero and negatives included; Revit rejects scales outside 1
        // to 24000.
        set => Escribir(BuiltInParameter.VIEW_SCALE, value);
    }

    /// <summary>La plantilla aplicada; solo se acepta una plantilla del mismo tipo de vista.</summary>
    public ElementId ViewTemplateId
    {
        get => Leer<ElementId>(BuiltInParameter.VIEW_TEMPLATE) ?? ElementId.InvalidElementId;
        set
        {
            if (value != ElementId.InvalidElementId &&
                !(Document?.GetElement(value) is View t && t.IsTemplate && t.ViewType == ViewType && !IsTemplate))
                throw new ArgumentException("Esa plantilla no se puede aplicar a esta vista.");
            Escribir(BuiltInParameter.VIEW_TEMPLATE, value ?? ElementId.InvalidElementId);
        }
    }

    /// <summary>Una plantilla de vista sacada de esta vista.</summary>
    public View CreateViewTemplate()
    {
        var t = (View)Clonar();
        t.IsTemplate = true;
        t.Valores[BuiltInParameter.VIEW_TEMPLATE] = ElementId.InvalidElementId;
        if (t is ViewPlan vp) vp.NivelId = ElementId.InvalidElementId;
        t.Name = Document.NombreLibre(Name, e => t.CompiteEnNombre(e));
        return Document.Agregar(t);
    }

    internal override bool CompiteEnNombre(Element otro) => otro is View v && v.ViewType == ViewType && v.IsTemplate == IsTemplate;

    internal override void DefinirParametros(List<Parameter> p)
    {
        p.Add(Calculado(BuiltInParameter.VIEW_NAME, () => Name, v => Name = (string)v));
        p.Add(Guardado(BuiltInParameter.VIEW_SCALE));
        p.Add(Calculado(BuiltInParameter.VIEW_TEMPLATE, () => ViewTemplateId, v => ViewTemplateId = (ElementId)v));
    }
}

public class ViewPlan : View
{
    internal ElementId NivelId = ElementId.InvalidElementId;

    internal ViewPlan(ViewType tipo) : base(tipo) { }

    public Level GenLevel => Document?.GetElement(NivelId) as Level;
    public override ElementId LevelId => NivelId;

    /// <summary>Una planta del nivel con un tipo de vista de planta; se llama como el nivel.</summary>
    public static ViewPlan Create(Document doc, ElementId viewFamilyTypeId, ElementId levelId)
    {
        if (doc.GetElement(viewFamilyTypeId) is not ViewFamilyType vft)
            throw new ArgumentException("viewFamilyTypeId no es un tipo de vista.");
        if (doc.GetElement(levelId) is not Level nivel)
            throw new ArgumentException("levelId no es un nivel.");
        var tipo = vft.ViewFamily switch
        {
            ViewFamily.FloorPlan => ViewType.FloorPlan,
            ViewFamily.CeilingPlan => ViewType.CeilingPlan,
            ViewFamily.StructuralPlan => ViewType.EngineeringPlan,
            ViewFamily.AreaPlan => ViewType.AreaPlan,
            _ => throw new ArgumentException("El tipo de vista no es de planta."),
        };
        var v = new ViewPlan(tipo) { NivelId = levelId, TipoId = viewFamilyTypeId };
        v.Name = doc.NombreLibre(nivel.Name, e => v.CompiteEnNombre(e));
        return doc.Agregar(v);
    }

    internal override void DefinirParametros(List<Parameter> p)
    {
        base.DefinirParametros(p);
        p.Add(Calculado(BuiltInParameter.PLAN_VIEW_LEVEL, () => GenLevel?.Name));
    }
}

public class ViewSheet : View
{
    string _numero;

    internal ViewSheet() : base(ViewType.DrawingSheet) { Bic = BuiltInCategory.OST_Sheets; }

    /// <summary>El número de plano: único entre los planos.</summary>
    public string SheetNumber
    {
        get => _numero;
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("El número de plano no puede quedar vacío.");
            if (Document != null && Document.Elementos.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                throw new ArgumentException("El número de plano «" + value + "» ya está en uso.");
            var antes = _numero;
            Registrar(() => _numero = antes);
            _numero = value;
        }
    }

    /// <summary>Un plano nuevo (con su cartela si se da una), numerado A101, A102...</summary>
    public static ViewSheet Create(Document doc, ElementId titleBlockTypeId)
    {
        FamilySymbol cartela = null;
        if (titleBlockTypeId != ElementId.InvalidElementId &&
            (cartela = doc.GetElement(titleBlockTypeId) as FamilySymbol)?.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
            throw new ArgumentException("titleBlockTypeId no es un tipo de cartela.");
        var s = new ViewSheet();
        int n = 101;
        while (doc.Elementos.OfType<ViewSheet>().Any(x => x.SheetNumber == "A" + n)) n++;
        s._numero = "A" + n;
        s.Name = "Sin nombre";
        doc.Agregar(s);
        if (cartela != null) FamilyInstance.Crear(doc, XYZ.Zero, cartela, null, null).OwnerViewId = s.Id;
        return s;
    }

    internal override bool CompiteEnNombre(Element otro) => false;

    internal override void DefinirParametros(List<Parameter> p)
    {
        p.Add(Calculado(BuiltInParameter.SHEET_NUMBER, () => SheetNumber, v => SheetNumber = (string)v));
        p.Add(Calculado(BuiltInParameter.SHEET_NAME, () => Name, v => Name = (string)v));
    }
}

public class ViewFamilyType : ElementType
{
    internal ViewFamilyType(ViewFamily familia, string nombreFamilia)
    {
        ViewFamily = familia; Familia = nombreFamilia; Name = nombreFamilia;
    }

    public ViewFamily ViewFamily { get; }
}

public class TextNoteType : ElementType
{
    internal TextNoteType() { Familia = "Texto"; Bic = BuiltInCategory.OST_TextNotes; }
}

public class TextNote : Element
{
    internal TextNote() { Bic = BuiltInCategory.OST_TextNotes; }

    public string Text
    {
        get => Leer<string>(BuiltInParameter.TEXT_TEXT);
        set => Escribir(BuiltInParameter.TEXT_TEXT, value);
    }

    public override string Name { get => Document?.GetElement(TipoId)?.Name; set => throw new InvalidOperationException("Una nota de texto no tiene nombre propio."); }

    public static TextNote Create(Document doc, ElementId viewId, XYZ posicion, string texto, TextNoteOptions opciones) => Create(doc, viewId, posicion, texto, opciones.TypeId);

    public static TextNote Create(Document doc, ElementId viewId, XYZ posicion, string texto, ElementId typeId)
    {
        if (doc.GetElement(viewId) is not View v || v.IsTemplate) throw new ArgumentException("viewId no es una vista.");
        if (doc.GetElement(typeId) is not TextNoteType) throw new ArgumentException("typeId no es un tipo de texto.");
        if (string.IsNullOrEmpty(texto)) throw new ArgumentException("El texto está vacío.");
        var n = new TextNote { OwnerViewId = viewId, TipoId = typeId };
        n.Valores[BuiltInParameter.TEXT_TEXT] = texto;
        return doc.Agregar(n);
    }

    internal override void DefinirParametros(List<Parameter> p) => p.Add(Guardado(BuiltInParameter.TEXT_TEXT));
}
