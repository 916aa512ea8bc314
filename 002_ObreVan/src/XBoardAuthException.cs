/*
 * Exception type that carries only a message and adds no data.
 */
namespace ObreVan;
public sealed class XBoardAuthException : Exception { public XBoardAuthException(string message) : base(message) { } }
