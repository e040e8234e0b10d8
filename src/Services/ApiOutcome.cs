using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SequenceByRalleLix.Common;
using System.Windows;

namespace SequenceByRalleLix.Services;

/// <summary>The ways a licence request to the server can end.</summary>
/// <remarks>
/// An answer and a failure to get one are different facts. Only <see cref="Rejected"/>
/// is the server saying no; <see cref="Unreachable"/> means no answer arrived.
/// </remarks>
public enum ApiOutcome
{
    /// <summary>The server answered and accepted the request.</summary>
    Valid,

    /// <summary>The server answered and said no.</summary>
    Rejected,

    /// <summary>No answer from the server.</summary>
    Unreachable,
}
