/*
 * Fills one leaderboard row from a GameLeaderboardScore. The name goes to the UILabel after
 * ArabicFixer and to the DynamicFont unchanged, and the score is printed as an integer. The
 * default avatar shows until a texture arrives. Only one avatar request is kept, and a new init or
 * destruction disposes the pending one.
 */
using ArabicSupport;
using Garravel;
using Garravel.Social;
using Quaravel.Localisation;
using UnityEngine;

public class GameResultLeaderboardUser : MonoBehaviour
{
	[Garravel.OptionalReference()]
	public UILabel userName;
	
	[Garravel.OptionalReference()]
	public DynamicFont userNameDynamic;
	
	[Garravel.NotEmptyReference()]
	public UILabel score;
	
	[Garravel.NotEmptyReference()]
	public UITexture avatarTexture;
	
	[Garravel.NotEmptyReference()]
	public GameObject defaultAvatar;
	
	private string userID = null;

	private SocialUserAvatarRequest socialAvatarRequest = null;

	public void init(int number, GameLeaderboardScore score)
	{
		if (this.userName)
		{
			this.userName.text = ArabicFixer.Fix(score.playerName);
		}

		if (this.userNameDynamic)
		{
			this.userNameDynamic.TextToRender = score.playerName;
		}

		this.score.text = score.score.ToString();

		LoadAvatar(score.GetAvatar());
	}

	protected void OnDestroy()
	{
		CancelAvatarRequest();
	}

	private void LoadAvatar(SocialUserAvatarRequest newAvatarRequest)
	{
		CancelAvatarRequest(); // если фоточки с одного и того же места пытаются загружать
		SetupAvatar(null);

		if (newAvatarRequest != null)
		{
			this.socialAvatarRequest = newAvatarRequest;
			// The callback clears the stored request before showing the texture.
			newAvatarRequest.Wait(this.OnAvatarLoaded);
		}
	}

	private void OnAvatarLoaded(Texture2D texture)
	{
		this.socialAvatarRequest = null;
		this.SetupAvatar(texture);
	}

	/// <summary>
	/// A null texture hides the avatar texture and shows the default avatar; the old mainTexture is
	/// left in place.
	/// </summary>
	private void SetupAvatar(Texture2D avatar)
	{
		bool hasAvatar = avatar != null;

		if (this.avatarTexture)
		{
			if (hasAvatar)
			{
				this.avatarTexture.mainTexture = avatar;
			}

			this.avatarTexture.gameObject.SetActive(hasAvatar);
		}

		if (this.defaultAvatar)
		{
			this.defaultAvatar.SetActive(!hasAvatar);
		}
	}

	private void CancelAvatarRequest()
	{
		if (this.socialAvatarRequest != null)
		{
			this.socialAvatarRequest.Dispose();
			this.socialAvatarRequest = null;
		}
	}
}
