using System;
namespace talrorix.Laws { internal sealed class QavaninFetchException : InvalidOperationException { public QavaninFetchException(string message) : base(message) { } public QavaninFetchException(string message, Exception inner) : base(message, inner) { } }}
