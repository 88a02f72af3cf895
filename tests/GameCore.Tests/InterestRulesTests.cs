/*
 * Checks that the view test is wider for a subject already shown than for one not yet shown.
 */
using System.Numerics;

namespace GameCore.Tests;

public class InterestRulesTests
{
    [Fact]
    public void ASubjectAlreadyShownIsKeptFurtherOutThanANewcomerIsAdmitted()
    {
        var viewer = new Vector3(10f, 0f, 10f);
        var near = viewer + new Vector3(0f, 0f, 79f);
        var edge = viewer + new Vector3(85f, 0f, 0f);
        var far = viewer + new Vector3(0f, 0f, 120f);

        Assert.True(InterestRules.IsInView(viewer, near, alreadyVisible: false));
        // 79 m is admitted and 85 m refused for a newcomer, yet 85 m is kept once shown, and 120 m
        // is dropped either way.
        Assert.False(InterestRules.IsInView(viewer, edge, alreadyVisible: false));
        Assert.True(InterestRules.IsInView(viewer, edge, alreadyVisible: true));
        Assert.False(InterestRules.IsInView(viewer, far, alreadyVisible: true));
    }
}
