/*
 * Declares the five alert channels: two game channels and three general ones.
 */
namespace SyreMex.App.Services;

public enum AlertChannel { Game1, Game2, General1, General2, General3 }
