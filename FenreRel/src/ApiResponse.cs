namespace FenreRel;

/// <summary>
/// The outcome of one call to the Vault server.
/// </summary>
public class ApiResponse<T>
{
    public bool IsSuccess { get; set; }

    public T? Data { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// True for a 4xx answer, which trying again will not change.
    /// </summary>
    public bool IsClientError { get; set; }

    public static ApiResponse<T> Success(T? data) => new() { IsSuccess = true, Data = data };

    public static ApiResponse<T> Error(string message, bool isClientError = false)
        => new() { IsSuccess = false, ErrorMessage = message, IsClientError = isClientError };
}
