/*
 * Holds four congratulation banner configurations: one for donors, one for likes, and optional
 * second variants of each. Default supplies a full set that differs only in text. WithDefaults
 * fills any missing second variant from Default and passes all four through Normalize.
 */
using System.Windows.Controls;
using SyreMex.App.ViewModels;

namespace SyreMex.App.Services;

public sealed record CongratulationsSettings(
	CongratulationsConfiguration Donors,
	CongratulationsConfiguration Likes,
	CongratulationsConfiguration? Donors2 = null,
	CongratulationsConfiguration? Likes2 = null
)
{
	public CongratulationsConfiguration Donors { get; init; } = Donors;
	public CongratulationsConfiguration Likes { get; init; } = Likes;
	public CongratulationsConfiguration? Donors2 { get; init; } = Donors2;
	public CongratulationsConfiguration? Likes2 { get; init; } = Likes2;

	public static CongratulationsSettings Default => new(
		new CongratulationsConfiguration(
			"",
			9000,
			true,
			"¡Mayor donador!",
			"#FFD83D",
			34,
			"Segoe UI",
			"Top"
		),
		new CongratulationsConfiguration(
			"",
			9000,
			true,
			"¡Más Me gusta!",
			"#FFD83D",
			34,
			"Segoe UI",
			"Top"
		),
		new CongratulationsConfiguration(
			"",
			9000,
			true,
			"¡Gracias, mayor donador!",
			"#FFD83D",
			34,
			"Segoe UI",
			"Top"
		),
		new CongratulationsConfiguration(
			"",
			9000,
			true,
			"¡Gracias por tus Me gusta!",
			"#FFD83D",
			34,
			"Segoe UI",
			"Top"
		)
	);

	/// <summary>
	/// Default is rebuilt on every access, so each fallback here is a new instance. The
	/// null-forgiving operators hold because Default always sets Donors2 and Likes2.
	/// </summary>
	public CongratulationsSettings WithDefaults() => new(
		Donors.Normalize(),
		Likes.Normalize(),
		(Donors2 ?? Default.Donors2!).Normalize(),
		(Likes2 ?? Default.Likes2!).Normalize()
	);
}
