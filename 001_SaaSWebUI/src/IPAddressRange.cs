/*
 * Holds an inclusive range of IP addresses of one family and tests membership by comparing address
 * bytes in network order. The constructor rejects null ends and mixed families and caches the
 * bytes of both ends, and IsInRange compares a candidate's bytes against them.
 */
using System;
using System.Net;

public class IPAddressRange
{
	private readonly byte[] _lower;
	private readonly byte[] _upper;

	public IPAddressRange(IPAddress lower, IPAddress upper)
	{
		if (lower == null)
		{
			throw new ArgumentNullException(nameof(lower));
		}

		if (upper == null)
		{
			throw new ArgumentNullException(nameof(upper));
		}

		if (lower.AddressFamily != upper.AddressFamily)
		{
			throw new ArgumentException("Both ends of the range must be of the same address family.");
		}

		AddressFamily = lower.AddressFamily;
		Lower = lower;
		Upper = upper;
		_lower = lower.GetAddressBytes();
		_upper = upper.GetAddressBytes();
	}

	public System.Net.Sockets.AddressFamily AddressFamily { get; }

	public IPAddress Lower { get; }

	public IPAddress Upper { get; }

	public bool IsInRange(IPAddress address)
	{
		if (address == null)
		{
			return false;
		}

		if (address.AddressFamily != AddressFamily)
		{
			// An IPv4-mapped IPv6 address is converted when the range is IPv4, and any other
			// family mismatch is out of range.
			if (address.IsIPv4MappedToIPv6 && AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
			{
				address = address.MapToIPv4();
			}
			else
			{
				return false;
			}
		}

		var bytes = address.GetAddressBytes();
		return Compare(bytes, _lower) >= 0 && Compare(bytes, _upper) <= 0;
	}

	/// <summary>
	/// Compares from the first byte and returns at the first difference; equal prefixes fall back
	/// to comparing lengths.
	/// </summary>
	private static int Compare(byte[] left, byte[] right)
	{
		for (var i = 0; i < left.Length && i < right.Length; i++)
		{
			if (left[i] != right[i])
			{
				return left[i] < right[i] ? -1 : 1;
			}
		}

		return left.Length.CompareTo(right.Length);
	}
}
