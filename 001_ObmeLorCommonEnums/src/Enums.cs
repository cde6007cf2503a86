/*
 * Four enums whose members all carry explicit integer values, so each name stays tied to a fixed
 * number whatever order the members are listed in. They hold no behaviour; they are named
 * constants for other code to share.
 */
namespace ObmeLor.Common.Enums
{
    /// <summary>
    /// Numbering starts at 1, so default(MessageTypes) is 0, which matches no named member; an
    /// unset field can be told apart that way.
    /// </summary>
    public enum MessageTypes
    {
        Personal = 1,
        Obmelor = 2,
        Announcement = 3
    }

    /// <summary>
    /// Also starts at 1, so the default value 0 is unnamed; the values run contiguously from 1 to
    /// 6.
    /// </summary>
    public enum GamePlatformTypes
    {
        IOS = 1,
        Android = 2,
        Web = 3,
        PC = 4,
        MacOS = 5,
        Facebook = 6
    }

    /// <summary>
    /// Values skip numbers (1, then 6, 9, 10, 11, 13, 14), so casting an int such as 2 gives an
    /// unnamed value; Enum.IsDefined tells whether an int matches a member. The default, 0, is
    /// unnamed here too.
    /// </summary>
    public enum Games
    {
        TEST = 1,
        Royale = 6,
        RainbowFart = 9,
        Zero = 10,
        Fortress = 11,
        Ultimate = 13,
        RumMonkey = 14
    }

    /// <summary>
    /// Unlike the others this starts at 0, so default(Services) is TimeStamp; the values run
    /// contiguously from 0 to 75, one per member.
    /// </summary>
    public enum Services
    {
        TimeStamp = 0,
        VerifiyToken = 1,
        GetAllUsers = 2,
        GetUserById = 3,
        CreateNewUser = 4,
        GetNewsFeed = 5,
        GetNewsFeedsByStartDate = 6,
        GetBuddyRequestsForRequester = 7,
        GetBuddyRequestById = 8,
        CreateBuddyRequest = 9,
        UpdateBuddyRequestStat = 10,
        GetBuddyListById = 11,
        DeleteBuddyList = 12,
        GetRequestToken = 13,
        GetRankingSystemCategory_1 = 14,
        CreateRankingSystemCategory_1 = 15,
        UpdateRankingSystemCategory_1 = 16,
        GetCategory = 17,
        CreateCategory = 18,
        IapVerify = 19,
        GetPatches = 20,
        GetUserByCategory = 21,
        UpdateUser = 22,
        GetMessages = 23,
        SetMessageRead = 24,
        CreateMessage = 25,
        DeleteMessage = 26,
        DataTracking = 27,
        UpdateAccount = 28,
        GetSalesOffer = 29,
        GetBatchedUserData = 30,
        GetBatchedGamerTags = 31,
        UserPasswordReset = 32,
        GetCurrencyConversion = 33,
        GetGameItemAttributes = 34,
        GetGameItems = 35,
        GetGameSales = 36,
        GameIapPackages = 37,
        GetUserE = 38,
        CreateUserE = 39,
        UpdateUserE = 40,
        GetGameSettings = 41,
        GetUserGameItems = 42,
        CreateUserGameItems = 43,
        UpdateUserGameItems = 44,
        GetBundles = 45,
        GetBundleItems = 46,
        GetUserCustomData = 47,
        UpdateUserCustomData = 48,
        GetUserPublicCustomData = 49,
        UpdateUserPublicCustomData = 50,
        SendGameMessage = 51,
        SendGameMessageBBG = 52,
        MakePurchase = 53,
        GetCustomGameData = 54,
        GetRetention = 55,
        CreateMessageBan = 56,
        DeleteMessageBan = 57,
        GetMessageBans = 58,
        GetAchievement = 59,
        GetLeaderBoard = 60,
        GetUserAchievement = 61,
        CreateUserAchievement = 62,
        GetUserLeaderBoard = 63,
        CreateUserLeaderBoard = 64,
        UpdateUserLeaderBoard = 65,
        GetLeaderboardUsers = 66,
        GetClanById = 67,
        GetClans = 68,
        CreateClan = 69,
        AddUserToClan = 70,
        DeleteUserFromClan = 71,
        GetUserClans = 72,
        GetClanInvites = 73,
        CreateClanInvite = 74,
        DeleteClanInvite = 75,
    }
}
