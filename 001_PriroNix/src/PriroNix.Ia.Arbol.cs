// PriroNix.Ia.Arbol es el árbol JSON de Newtonsoft.Json: el proyecto lo importa para todos
// los archivos (PriroNix.csproj, <Using>), y este espacio de nombres queda para sus "using".
namespace PriroNix.Ia.Arbol { }
