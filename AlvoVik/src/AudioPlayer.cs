using System;

namespace AlvoVik
{
	/// <summary>
	/// Plays one sound file; only .wav files can be played.
	/// </summary>
	public class AudioPlayer
	{
		private string path;
		///<summary></summary>
		public AudioPlayer(string path)
		{
			this.path = path;
		}
		///<summary></summary>
		public void Play()
		{
			if (path.ToLower().EndsWith(".wav"))
				new System.Media.SoundPlayer(path).Play();
			else
				Logger.Log("AudioPlayer cannot play " + path);
		}
	}
}
