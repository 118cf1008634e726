// Parte del sustituto de la API de Revit: Autodesk.Revit.DB.Structure.
namespace Autodesk.Revit.DB.Structure;

public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
