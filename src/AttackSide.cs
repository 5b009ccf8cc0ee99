/// <summary>
/// One way a generic attack can come: the path the attackers take and the location they strike.
/// </summary>
public class AttackSide
{
	internal string attackPathName;

	internal string attackLocationName;

	internal AttackSide(string attackPathName, string attackLocationName)
	{
		this.attackPathName = attackPathName;
		this.attackLocationName = attackLocationName;
	}
}
