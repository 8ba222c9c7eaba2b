// Die Dateien binden diesen Namensraum mit using ein, nutzen aber keinen Typ daraus;
// er wird hier nur angelegt, damit die using-Zeilen aufgehen.
namespace Zenrono.Api.Contracts.Common;
