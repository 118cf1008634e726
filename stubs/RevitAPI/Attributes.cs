// Parte del sustituto de la API de Revit: los atributos con que Revit lee los comandos externos.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Manual = 1, ReadOnly = 2 }

/// <summary>Cómo trata Revit las transacciones de un comando externo.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) { }
}
