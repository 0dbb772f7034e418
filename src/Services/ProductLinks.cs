/*
 * Holds fixed web addresses as compile-time constants for the product site, store, support,
 * pricing, policies, the sim's third-party terms and social pages. Because they are const, each
 * value is copied into every calling assembly at build time, so changing one needs those callers
 * rebuilt too.
 */
namespace SelreFen.Services;

/// <summary>Public website, store, support, policy and social links.</summary>
public static class ProductLinks
{
    public const string Website = "https://apexlane.example/";
    public const string RaceCenter = "https://racecenter.apexlane.example/";
    public const string Store = "https://apexlane.example/collections/all";
    public const string Support = "https://prt.apexlane.example/support";
    public const string PrtPricing = "https://prt.apexlane.example/#plans";
    public const string Privacy = "https://apexlane.example/policies/privacy-policy";
    public const string Terms = "https://apexlane.example/policies/terms-of-service";
    public const string IracingThirdPartyTerms = "https://support.iracing.com/support/solutions/articles/31000179757-third-party-development-please-review-the-iracing-terms";
    public const string TikTok = "https://www.tiktok.com/@apexlane";
    public const string Instagram = "https://www.instagram.com/apexlane/";
    public const string Facebook = "https://www.facebook.com/apexlane";
    public const string X = "https://x.com/apexlane";
    public const string DiscordCommunity = "https://discord.gg/INVITE_CODE";
}
