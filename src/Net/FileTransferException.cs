namespace EvroNex.Viewer.Net;

public sealed class FileTransferException(string message) : Exception(message);
