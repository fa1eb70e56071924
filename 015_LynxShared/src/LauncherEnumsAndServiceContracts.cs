/*
 * Declares the launcher's shared enums for products, pages and a product's launch state, along
 * with the service contracts the interface calls. These cover sign-in, product refresh and launch,
 * the profile, testing-programme submissions, update checks and downloads, and analytics events.
 */
namespace Lynx.Shared;

public enum LynxProduct { Terminal, Trainer }
public enum PageId { Home, Strategy, Testing, Settings, Protection, Account, Terminal, Community }
public enum ProductLaunchState { NotInstalled, Installing, Ready, UpdateAvailable, Updating, Running, Error }

public interface IAuthService
{
    bool Authenticated { get; }
    string Email { get; }
    Task SendCodeAsync(string email);
    Task SignInAsync(string email, string code);
    Task<bool> RestoreAsync();
    void SignOut();
}

public interface IProductService
{
    void Refresh(ProductState product);
    /// <summary>
    /// The contract and attempt ids default to empty strings, so a launch without a trading context
    /// passes neither.
    /// </summary>
    Task LaunchAsync(ProductState product, bool firstEpisode = false, string contractId = "", string attemptId = "");
}

public interface IProfileService { Task<Profile> GetProfileAsync(); }

public interface ITestingProgramService
{
    Task<TestingProgram> GetTestingAsync();
    Task SubmitAsync(string id, string notes);
}

public interface IUpdateService
{
    Task CheckAsync(ProductState product, CancellationToken ct);
    Task DownloadAsync(ProductState product, CancellationToken ct);
}

public interface IAnalytics { void Track(string eventName, string? detail = null); }
