/*
 * Creates request tokens and reports whether a given token passes validation.
 */
namespace TorraRix.Security.Authentication;

public interface IRequestTokenProvider
{
    IRequestToken Create();
    bool Validate(IRequestToken token);
}
