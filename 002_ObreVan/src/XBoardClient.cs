namespace ObreVan;
public sealed class XBoardClient
{
    public Task<string> LoginAsync(string apiBase, string email, string password) => throw new NotImplementedException();
    public Task<string> LoginWithCodeAsync(string apiBase, string email, string code) => throw new NotImplementedException();
    public Task SendLoginCodeAsync(string apiBase, string email) => throw new NotImplementedException();
    public Task SendPasswordResetCodeAsync(string apiBase, string email) => throw new NotImplementedException();
    public Task ResetPasswordAsync(string apiBase, string email, string code, string password) => throw new NotImplementedException();
    public Task<AccountInfo> GetSubscribeAsync(string apiBase, string auth) => throw new NotImplementedException();
    public Task<string> FetchSubscriptionAsync(string subscribeUrl) => throw new NotImplementedException();
}
