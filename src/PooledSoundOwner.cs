/// <summary>
/// Anything that borrows an AudioSource from SoundPool. The pool calls RevokeSound when it takes
/// the source back for a more important sound.
/// </summary>
public interface PooledSoundOwner
{
	void RevokeSound();
}
