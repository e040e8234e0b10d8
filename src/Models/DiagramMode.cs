/*
 * Two diagram modes; Free is zero and therefore the default.
 */
namespace SequenceByRalleLix.Models;

public enum DiagramMode
{
    Free,
    Sfc,
}
