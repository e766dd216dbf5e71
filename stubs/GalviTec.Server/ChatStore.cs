// Stand-in for the GalviTec server: users, tokens, chats, messages and receipts kept in memory.
using System.Security.Cryptography;
using GalviTec.Client.Dtos;

namespace GalviTec.Server;

public sealed class ApiProblem(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

public sealed class ChatStore(IConfiguration configuration)
{
    public const int MaxPayloadLength = 16_384;

    private readonly object gate = new();
    private readonly List<StoredUser> users = [];
    private readonly HashSet<string> usedInvites = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (int UserId, DateTime ExpiresAtUtc)> accessTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (int UserId, DateTime ExpiresAtUtc)> refreshTokens = new(StringComparer.Ordinal);
    private readonly List<StoredChat> chats = [];
    private long lastMessageId;

    public UserResponse Register(RegisterRequest request)
    {
        var username = request.Username?.Trim() ?? string.Empty;
        if (username.Length == 0 || string.IsNullOrEmpty(request.Password))
        {
            throw new ApiProblem(400, "Введите имя пользователя и пароль");
        }

        var invites = (configuration["Invites"] ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        lock (gate)
        {
            var invite = request.InviteCode?.Trim() ?? string.Empty;
            if (!invites.Contains(invite, StringComparer.Ordinal) || usedInvites.Contains(invite))
            {
                throw new ApiProblem(400, "Инвайт-код недействителен или уже использован");
            }

            if (users.Any(user => string.Equals(user.Username, username, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ApiProblem(409, "Имя пользователя уже занято");
            }

            usedInvites.Add(invite);
            var salt = RandomNumberGenerator.GetBytes(16);
            var user = new StoredUser(users.Count + 1, username, salt, Hash(request.Password, salt), DateTime.UtcNow);
            users.Add(user);
            return ToUserResponse(user);
        }
    }

    public LoginResponse Login(LoginRequest request)
    {
        lock (gate)
        {
            var user = users.FirstOrDefault(item => string.Equals(item.Username, request.Username?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (user is null || !CryptographicOperations.FixedTimeEquals(user.PasswordHash, Hash(request.Password ?? string.Empty, user.Salt)))
            {
                throw new ApiProblem(401, "Неверное имя пользователя или пароль");
            }

            var tokens = IssueTokens(user.Id);
            return new LoginResponse(tokens.AccessToken, tokens.AccessTokenExpiresAtUtc, tokens.RefreshToken, tokens.RefreshTokenExpiresAtUtc,
                "Bearer", new LoginUserResponse(user.Id, user.Username, user.IsAdmin));
        }
    }

    public RefreshTokenResponse Refresh(string? refreshToken)
    {
        lock (gate)
        {
            // The refresh token rotates: the used one is gone whether it was valid or not.
            if (refreshToken is null || !refreshTokens.Remove(refreshToken, out var entry) || entry.ExpiresAtUtc <= DateTime.UtcNow)
            {
                throw new ApiProblem(401, "Сессия истекла. Войдите снова");
            }

            return IssueTokens(entry.UserId);
        }
    }

    public void Logout(string? refreshToken)
    {
        lock (gate)
        {
            if (refreshToken is not null)
            {
                refreshTokens.Remove(refreshToken);
            }
        }
    }

    public int? ResolveAccessToken(string? accessToken)
    {
        lock (gate)
        {
            return accessToken is not null && accessTokens.TryGetValue(accessToken, out var entry) && entry.ExpiresAtUtc > DateTime.UtcNow
                ? entry.UserId
                : null;
        }
    }

    public UserResponse GetUser(int userId)
    {
        lock (gate)
        {
            return ToUserResponse(users[userId - 1]);
        }
    }

    public UserListItemResponse[] GetUsers(int callerId)
    {
        lock (gate)
        {
            return users.Where(user => user.Id != callerId)
                .Select(user => new UserListItemResponse(user.Id, user.Username, user.Connections > 0, user.LastSeenAtUtc))
                .ToArray();
        }
    }

    public ChatResponse[] GetChats(int callerId)
    {
        lock (gate)
        {
            return chats.Where(chat => chat.HasMember(callerId))
                .Select(chat => View(chat, callerId))
                .OrderByDescending(chat => chat.LastMessage?.SentAtUtc ?? chat.CreatedAtUtc)
                .ThenByDescending(chat => chat.Id)
                .ToArray();
        }
    }

    public ChatResponse OpenDirectChat(int callerId, int otherUserId)
    {
        lock (gate)
        {
            if (otherUserId == callerId || users.All(user => user.Id != otherUserId))
            {
                throw new ApiProblem(404, "Пользователь не найден");
            }

            var chat = chats.FirstOrDefault(item => item.HasMember(callerId) && item.HasMember(otherUserId));
            if (chat is null)
            {
                chat = new StoredChat(chats.Count + 1, callerId, otherUserId, DateTime.UtcNow);
                chats.Add(chat);
            }

            return View(chat, callerId);
        }
    }

    public MessageResponse[] GetMessages(int callerId, long chatId, int limit, long? beforeMessageId)
    {
        lock (gate)
        {
            var chat = FindChat(callerId, chatId);
            return chat.Messages
                .Where(message => beforeMessageId is null || message.Id < beforeMessageId)
                .TakeLast(Math.Clamp(limit, 1, 200))
                .Select(message => WithStatus(chat, message))
                .ToArray();
        }
    }

    /// <summary>
    /// Created is false when the same client message id was sent before; nothing is pushed then.
    /// </summary>
    public (MessageResponse Message, bool Created) Send(int callerId, long chatId, SendMessageRequest request)
    {
        var payload = request.Payload?.Trim() ?? string.Empty;
        lock (gate)
        {
            var chat = FindChat(callerId, chatId);
            var existing = chat.Messages.FirstOrDefault(message => message.ClientMessageId == request.ClientMessageId);
            if (existing is not null)
            {
                return (WithStatus(chat, existing), false);
            }

            if (payload.Length is 0 or > MaxPayloadLength)
            {
                throw new ApiProblem(400, "Сообщение должно содержать от 1 до 16384 символов");
            }

            var message = new MessageResponse(++lastMessageId, request.ClientMessageId, chat.Id, callerId, payload, DateTime.UtcNow, MessageDeliveryStatus.Sent);
            chat.Messages.Add(message);
            return (message, true);
        }
    }

    /// <summary>
    /// Null when the mark did not move forward. Read implies delivered.
    /// </summary>
    public ReceiptChangedResponse? MarkReceipt(int callerId, long chatId, long throughMessageId, bool read)
    {
        lock (gate)
        {
            var chat = FindChat(callerId, chatId);
            var through = Math.Min(throughMessageId, chat.Messages.LastOrDefault()?.Id ?? 0);
            var marks = chat.Marks[callerId];
            var current = read ? marks.Read : marks.Delivered;
            if (through <= current)
            {
                return null;
            }

            chat.Marks[callerId] = read ? (Math.Max(marks.Delivered, through), through) : (through, marks.Read);
            return new ReceiptChangedResponse(chat.Id, callerId, through, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// The chat as each of its members sees it, for the ChatUpdated push.
    /// </summary>
    public IReadOnlyList<(int UserId, ChatResponse Chat)> ViewsOf(long chatId)
    {
        lock (gate)
        {
            var chat = chats.First(item => item.Id == chatId);
            return [(chat.FirstUserId, View(chat, chat.FirstUserId)), (chat.SecondUserId, View(chat, chat.SecondUserId))];
        }
    }

    public int OtherMember(int callerId, long chatId)
    {
        lock (gate)
        {
            return FindChat(callerId, chatId).OtherThan(callerId);
        }
    }

    /// <summary>
    /// Returns the presence change when this is the user's first connection or last disconnection.
    /// </summary>
    public PresenceChangedResponse? ChangeConnections(int userId, int delta)
    {
        lock (gate)
        {
            var user = users[userId - 1];
            user.Connections += delta;
            if (delta > 0 && user.Connections != 1 || delta < 0 && user.Connections != 0)
            {
                return null;
            }

            if (delta < 0)
            {
                user.LastSeenAtUtc = DateTime.UtcNow;
            }

            return new PresenceChangedResponse(user.Id, user.Connections > 0, user.LastSeenAtUtc);
        }
    }

    private RefreshTokenResponse IssueTokens(int userId)
    {
        var now = DateTime.UtcNow;
        var access = (Token(), now.AddSeconds(configuration.GetValue("AccessTokenSeconds", 900)));
        var refresh = (Token(), now.AddDays(configuration.GetValue("RefreshTokenDays", 30)));
        accessTokens[access.Item1] = (userId, access.Item2);
        refreshTokens[refresh.Item1] = (userId, refresh.Item2);
        return new RefreshTokenResponse(access.Item1, access.Item2, refresh.Item1, refresh.Item2);
    }

    private StoredChat FindChat(int callerId, long chatId) =>
        chats.FirstOrDefault(chat => chat.Id == chatId && chat.HasMember(callerId))
        ?? throw new ApiProblem(404, "Чат не найден");

    private ChatResponse View(StoredChat chat, int viewerId)
    {
        var other = users[chat.OtherThan(viewerId) - 1];
        var last = chat.Messages.LastOrDefault();
        var unread = chat.Messages.Count(message => message.SenderUserId != viewerId && message.Id > chat.Marks[viewerId].Read);
        return new ChatResponse(chat.Id, "direct", new ChatUserResponse(other.Id, other.Username, other.Connections > 0, other.LastSeenAtUtc),
            chat.CreatedAtUtc, last is null ? null : WithStatus(chat, last), unread);
    }

    private static MessageResponse WithStatus(StoredChat chat, MessageResponse message)
    {
        var marks = chat.Marks[chat.OtherThan(message.SenderUserId)];
        var status = message.Id <= marks.Read ? MessageDeliveryStatus.Read
            : message.Id <= marks.Delivered ? MessageDeliveryStatus.Delivered
            : MessageDeliveryStatus.Sent;
        return message with { DeliveryStatus = status };
    }

    private static UserResponse ToUserResponse(StoredUser user) => new(user.Id, user.Username, user.IsAdmin, user.CreatedAtUtc);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    private sealed class StoredUser(int id, string username, byte[] salt, byte[] passwordHash, DateTime createdAtUtc)
    {
        public int Id { get; } = id;
        public string Username { get; } = username;
        public byte[] Salt { get; } = salt;
        public byte[] PasswordHash { get; } = passwordHash;
        public bool IsAdmin => false;
        public DateTime CreatedAtUtc { get; } = createdAtUtc;
        public DateTime? LastSeenAtUtc { get; set; }
        public int Connections { get; set; }
    }

    private sealed class StoredChat(long id, int firstUserId, int secondUserId, DateTime createdAtUtc)
    {
        public long Id { get; } = id;
        public int FirstUserId { get; } = firstUserId;
        public int SecondUserId { get; } = secondUserId;
        public DateTime CreatedAtUtc { get; } = createdAtUtc;
        public List<MessageResponse> Messages { get; } = [];
        public Dictionary<int, (long Delivered, long Read)> Marks { get; } = new() { [firstUserId] = (0, 0), [secondUserId] = (0, 0) };
        public bool HasMember(int userId) => userId == FirstUserId || userId == SecondUserId;
        public int OtherThan(int userId) => userId == FirstUserId ? SecondUserId : FirstUserId;
    }
}
