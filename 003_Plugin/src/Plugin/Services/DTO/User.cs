/*
 * A serializable snapshot of a signed-in user: identity, profile, access and refresh tokens, and
 * an expiry value. It is written to JSON from its private fields and read through explicit IUser
 * members. Create and Update copy every value from another IUser, so the snapshot no longer
 * depends on that object after the copy. The login services treat the user as logged in only while
 * Expire is above zero.
 */
using Newtonsoft.Json;
using Plugin.Abstract.Setting;

namespace Plugin.Services.DTO
{

    public class User : IUser
    {
        [JsonProperty("Name")]
        private string Name;
        [JsonProperty("Id")]
        private string Id;
        [JsonProperty("Token")]
        private string Token;
        [JsonProperty("Expire")]
        private int Expire;
        [JsonProperty("RefreshToken")]
        private string RefreshToken;
        [JsonProperty("PhoneNumber")]
        private string PhoneNumber;
        [JsonProperty("Avatar")]
        private string Avatar;

        /// <summary>
        /// The parameter order is id, name, avatar, phone number, token, refresh token, expire,
        /// which differs from the field order; Create passes values in this order.
        /// </summary>
        public User(
            string userId
            , string userName
            , string avatar
            , string phoneNumber
            , string token
            , string freshToken
            , int expire)
        {
            Name = userName;
            PhoneNumber = phoneNumber;
            Id = userId;
            Token = token;
            RefreshToken = freshToken;
            Expire = expire;
            Avatar = avatar;
        }

        private User()
        {
        }
        string IUser.Id => Id;

        string IUser.Name
        {
            get
            {
                return Name;
            }
        }
        string IUser.PhoneNumber
        {
            get
            {
                return PhoneNumber;
            }
        }

        string IUser.Avatar
        {
            get
            {
                return Avatar;
            }
        }

        string IUser.Token => Token;

        string IUser.RefreshToken => RefreshToken;

        int IUser.Expire => Expire;

        public void SetExpire(int value)
        {
            this.Expire = value;
        }
        /// <summary>
        /// Overwrites every field, the Id included, so after this call the object may stand for a
        /// different user.
        /// </summary>
        public void Update(IUser user)
        {
            Name = user.Name;
            PhoneNumber = user.PhoneNumber;
            Id = user.Id;
            Token = user.Token;
            RefreshToken = user.RefreshToken;
            Expire = user.Expire;
            Avatar = user.Avatar;
        }

        /// <summary>
        /// Returns null for a null source, so callers can pass a provider's user straight through.
        /// </summary>
        public static User Create(IUser user)
        {
            if (user == null)
            {
                return null;
            }
            return new User(user.Id, user.Name, user.Avatar, user.PhoneNumber, user.Token, user.RefreshToken, user.Expire);
        }
    }
}
