/*
 * Pins the numbers of the MessageTypes, GamePlatformTypes, Games and Services enums, so that
 * renumbering, reordering or adding a member makes the test fail.
 */
using System;
using System.Linq;
using System.Reflection;
using ObmeLor.Common.Enums;
using Xunit;

public class EnumsTests
{
    private static string Numbers<T>() where T : struct, Enum
    {
        // Gives each member as name=number, in the order Enum.GetValues returns them, which is
        // sorted by value.
        return string.Join(",", Enum.GetValues<T>().Select(v => v + "=" + Convert.ToInt32(v)));
    }

    [Fact]
    public void MembersKeepTheNumbersCallersSend()
    {
        Assert.Equal("Personal=1,Obmelor=2,Announcement=3", Numbers<MessageTypes>());
        Assert.Equal("IOS=1,Android=2,Web=3,PC=4,MacOS=5,Facebook=6", Numbers<GamePlatformTypes>());
        Assert.Equal("TEST=1,Royale=6,RainbowFart=9,Zero=10,Fortress=11,Ultimate=13,RumMonkey=14", Numbers<Games>());
        // Services are numbered in the order they are written, from TimeStamp = 0.
        FieldInfo[] services = typeof(Services).GetFields(BindingFlags.Public | BindingFlags.Static);
        Assert.Equal(76, services.Length);
        // Compares each field's value with its index in the GetFields array, so the 76 values must
        // run from 0 to 75 without gaps.
        Assert.All(services, f => Assert.Equal(Array.IndexOf(services, f), (int)f.GetValue(null)));
        Assert.False(Enum.IsDefined(typeof(Games), 7));
        Assert.False(Enum.IsDefined(typeof(MessageTypes), 0));
    }
}
