/*
 * Checks how a model part's name maps to one of four destruction levels. The lower-case damage02
 * name shows that the match ignores case.
 */
using Xunit;

public class DestructionTests
{
	[Fact]
	public void ModelPartsSortIntoDestructionLevelsByName()
	{
		// Four levels: intact, Damage01, Damage02 and the ruin.
		Assert.Equal(0, PropDamageModel.GetLevelOfPart("house_roof", 4));
		Assert.Equal(1, PropDamageModel.GetLevelOfPart("house_Damage01", 4));
		Assert.Equal(2, PropDamageModel.GetLevelOfPart("house_damage02_wall", 4));
		Assert.Equal(3, PropDamageModel.GetLevelOfPart("house_Ruin", 4));
	}
}
