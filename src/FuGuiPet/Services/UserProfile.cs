namespace FuGuiPet.Services;

/// <summary>本机称呼资料。</summary>
public sealed record UserProfile(string Nickname, bool AskedNickname);
