/*
 * Names an async request type whose result is a Texture2D, with no members of its own.
 */
using UnityEngine;

namespace Garravel.Social
{
public class SocialUserAvatarRequest : AsyncRequest<SocialUserAvatarRequest, Texture2D>
{
}
}
