/*
 * Three output dialects; SiemensScl is zero and so the default.
 */
namespace SequenceByRalleLix.Services;

public enum CodeDialect
{
    SiemensScl,
    StructuredText,
    PlcOpenXml,
}
