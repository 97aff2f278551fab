/*
 * Exception types for HTTP fetch and download failures; only FetchFailedException carries data,
 * the response text and status code, while the others carry a fixed message or none.
 */
using System.Net;

namespace System;

public class DownloadFileFailedException : Exception
{
    public DownloadFileFailedException()
    {
    }
}

public class FetchFailedException : Exception
{
    public readonly string Response;
    public readonly HttpStatusCode StatusCode;

    public FetchFailedException(string response, HttpStatusCode statusCode)
    {
        Response = response;
        StatusCode = statusCode;
    }
}

public class TemporaryFileCreationFailed : Exception
{
    public TemporaryFileCreationFailed() : base("Can't create temporary file")
    {
    }
}

public class InvalidProtocolException : Exception
{
    public InvalidProtocolException() : base("Invalid protocol")
    {
    }
}
