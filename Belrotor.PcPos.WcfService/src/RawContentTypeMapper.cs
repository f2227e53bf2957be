/*
 * Tells the web binding how to parse a request body from its content type. Plain text, HTML,
 * form-encoded and JSON bodies are all read as JSON, XML as XML, and anything else falls back to
 * the default rules.
 */
namespace Belrotor.PcPos.WcfService
{
    using System;
    using System.ServiceModel.Channels;
    public class RawContentTypeMapper : WebContentTypeMapper
    {
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            // Matching ignores case, so "Application/JSON" gives Json. A value with parameters,
            // such as "application/json; charset=utf-8", matches no case and gets Default.
            switch (contentType.ToLowerInvariant())
            {
                case "text/plain":
                case "text/html":
                case "application/x-www-form-urlencoded":
                case "application/json":
                    return WebContentFormat.Json;
                case "application/xml":
                    return WebContentFormat.Xml;
                default:
                    return WebContentFormat.Default;
            }
        }
    }
}
