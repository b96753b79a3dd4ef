/*
 * Static helpers that write fixed parts of the session requests: an empty user identity token and
 * the client's application description.
 */
using System;
using System.IO;

using BriviNex.PicoOpc.UA.Internal;

namespace BriviNex.PicoOpc.UA
{
    partial class Client
    {
        #region Implementation common

        private static void WriteUserIdentityToken(Stream stream)
        {
            // Null UserIdentityToken
            NodeId.WriteBinary(stream, default(NodeId));
            // The null type ID together with encoding byte 0 encodes an extension object with no
            // body.
            stream.WriteByte(0);
        }

        private static void WriteClientDescription(Stream stream,
            Uri applicationUri, Uri productUri, string applicationName)
        {
            stream.WriteString(applicationUri?.OriginalString, MaximumStringLength);
            stream.WriteString(productUri?.OriginalString, MaximumStringLength);
            stream.WriteLocalizedText(applicationName);
            // ApplicationType 1 is Client. A null gateway URI, a null discovery profile URI and an
            // empty discovery URL array follow.
            stream.WriteUInt32(1); // Client application
            stream.WriteString(null, MaximumStringLength);
            stream.WriteString(null, MaximumStringLength);
            stream.WriteEmptyArray();
        }
        #endregion
    }
}
