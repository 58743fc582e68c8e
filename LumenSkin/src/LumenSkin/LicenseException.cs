/*
 * Turns a license error code into an exception: the message comes from looking the code up in
 * MessageFor, and Code holds either the code itself, if it is in the fixed Known set, or the
 * UnknownCode marker. The constructor passes the raw code to MessageFor first and only then checks
 * it against Known, and both checks compare strings exactly and case-sensitively.
 */
using System;
using System.Collections.Generic;
using App.Resources;

namespace LumenSkin;

/// <summary>Encerramento por motivo de licença. <see cref="Code"/> E o codigo canonico do erro.</summary>
public sealed class LicenseException : Exception
{
    /// <summary>
    /// Always either a member of Known or UnknownCode, never unrecognised text from the caller, so
    /// callers can switch on it.
    /// </summary>
    public string Code { get; }

    /// <summary>The code a server gave that is not among the known ones.</summary>
    internal const string UnknownCode = "unknown";

    public LicenseException(string code) : base(MessageFor(code))
    {
        // The base message was already built from the raw code, so an unrecognised code still gets
        // MessageFor's fallback text while Code collapses to UnknownCode.
        Code = Known.Contains(code) ? code : UnknownCode;
    }

    /// <summary>
    /// Holds twenty-six table entries, and HashSet's default string comparer makes membership
    /// exact. StringAt264 is listed here but has no case of its own in MessageFor, so it keeps its
    /// code as Code yet gets the fallback message.
    /// </summary>
    private static readonly HashSet<string> Known = new()
    {
        StringTable.StringAt265(), StringTable.StringAt267(), StringTable.StringAt268(), StringTable.StringAt274(),
        StringTable.StringAt269(), StringTable.StringAt277(), StringTable.StringAt282(), StringTable.StringAt270(),
        StringTable.StringAt283(), StringTable.StringAt271(), StringTable.StringAt278(), StringTable.StringAt279(),
        StringTable.StringAt284(), StringTable.StringAt285(), StringTable.StringAt280(), StringTable.StringAt281(),
        StringTable.StringAt288(), StringTable.StringAt264(), StringTable.StringAt275(), StringTable.StringAt286(),
        StringTable.StringAt276(), StringTable.StringAt287(), StringTable.StringAt289(), StringTable.StringAt272(),
        StringTable.StringAt266(), StringTable.StringAt273(),
    };

    /// <summary>Mensagem por codigo canonico.</summary>
    public static string MessageFor(string code) => code switch
    {
        _ when code == StringTable.StringAt265() => StringTable.StringAt290(),
        _ when code == StringTable.StringAt267() => StringTable.StringAt291(),
        _ when code == StringTable.StringAt268() => StringTable.StringAt292(),
        _ when code == StringTable.StringAt274() => StringTable.StringAt293(),
        _ when code == StringTable.StringAt269() => StringTable.StringAt294(),
        _ when code == StringTable.StringAt277() => StringTable.StringAt295(),
        _ when code == StringTable.StringAt282() => StringTable.StringAt295(),
        _ when code == StringTable.StringAt270() => StringTable.StringAt296(),
        _ when code == StringTable.StringAt283() => StringTable.StringAt297(),
        _ when code == StringTable.StringAt271() => StringTable.StringAt298(),
        _ when code == StringTable.StringAt278() => StringTable.StringAt299(),
        _ when code == StringTable.StringAt279() => StringTable.StringAt300(),
        _ when code == StringTable.StringAt284() => StringTable.StringAt301(),
        _ when code == StringTable.StringAt285() => StringTable.StringAt302(),
        _ when code == StringTable.StringAt280() => StringTable.StringAt303(),
        _ when code == StringTable.StringAt281() => StringTable.StringAt304(),
        _ when code == StringTable.StringAt288() => StringTable.StringAt307(),
        _ when code == StringTable.StringAt275() => StringTable.StringAt308(),
        _ when code == StringTable.StringAt286() => StringTable.StringAt309(),
        _ when code == StringTable.StringAt276() => StringTable.StringAt309(),
        _ when code == StringTable.StringAt287() => StringTable.StringAt310(),
        _ when code == StringTable.StringAt289() => StringTable.StringAt311(),
        _ when code == StringTable.StringAt272() => StringTable.StringAt304(),
        _ when code == StringTable.StringAt266() => StringTable.StringAt305(),
        _ when code == StringTable.StringAt273() => StringTable.StringAt306(),
        _ => StringTable.StringAt312()
    };
}
