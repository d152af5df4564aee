/*
 * Logging contract: info messages, and error messages with an optional exception.
 */
using System;

namespace IptvWpf.Services;

public interface IAppLogger
{
    void LogInfo(string message);

    void LogError(string message, Exception? exception = null);
}
