/*
 * Carries one username and password pair as a login request.
 */
namespace GalviTec.Client.Dtos;

public sealed record LoginRequest(string Username, string Password);
