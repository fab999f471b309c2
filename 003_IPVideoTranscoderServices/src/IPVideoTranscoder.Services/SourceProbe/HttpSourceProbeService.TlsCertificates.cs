namespace IPVideoTranscoder.Services;

internal enum SourceInputFailureKind { Tls, Dns, Http, Timeline }
