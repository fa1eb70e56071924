/*
 * Loads the exchange roadmap once from a JSON resource and finds entries by id or display name,
 * ignoring case. It records at most one request per user and exchange through injected read, write
 * and emit callbacks, with an in-memory cache in front of the reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TickTerminalBench {
[Serializable] public sealed class ExchangeRoadmapEntry {
	public string exchange,name,status,icon;
	/// <summary>
	/// A missing or unrecognised status string becomes Planned.
	/// </summary>
	public ExchangeDevelopmentStatus DevelopmentStatus=>Enum.TryParse(status,out ExchangeDevelopmentStatus value)?value:ExchangeDevelopmentStatus.Planned;
	public bool Requestable=>DevelopmentStatus==ExchangeDevelopmentStatus.InDevelopment||DevelopmentStatus==ExchangeDevelopmentStatus.UpNext||DevelopmentStatus==ExchangeDevelopmentStatus.Planned;
	public float iconScale=1f;
}
public static class ExchangeRoadmap {
	[Serializable] sealed class Catalog { public ExchangeRoadmapEntry[] exchanges; }
	static ExchangeRoadmapEntry[] entries;
	/// <summary>
	/// Parsed on first access and kept from then on.
	/// </summary>
	public static IReadOnlyList<ExchangeRoadmapEntry> Entries => entries ??= JsonUtility.FromJson<Catalog>(Resources.Load<TextAsset>("exchange-roadmap").text).exchanges;
	public static ExchangeRoadmapEntry Find(string exchange) {
		// Returns the first entry whose id or name matches.
		foreach(var entry in Entries)if(string.Equals(entry.exchange,exchange,StringComparison.OrdinalIgnoreCase)||string.Equals(entry.name,exchange,StringComparison.OrdinalIgnoreCase))return entry;
		return null;
	}
}
[Serializable] public sealed class ExchangeRequestEvent { public string exchange,status,userId,timestamp; }
public sealed class ExchangeRoadmapVotes {
	readonly Func<string,string> read; readonly Action<string,string> write; readonly Action<ExchangeRequestEvent> emit;
	readonly Dictionary<string,ExchangeRequestEvent> cache=new Dictionary<string,ExchangeRequestEvent>();
	public ExchangeRoadmapVotes(Func<string,string> read,Action<string,string> write,Action<ExchangeRequestEvent> emit){this.read=read;this.write=write;this.emit=emit;}
	/// <summary>
	/// The key combines a hash of the user id with the lowercased exchange id, so different casings
	/// of the id share one record.
	/// </summary>
	static string Key(string user,string exchange)=>"exchange_request_"+TradeStatsClient.Hash(user)+"_"+exchange.ToLowerInvariant();
	public bool Voted(string user,ExchangeRoadmapEntry entry){
		if(string.IsNullOrEmpty(user))return false;
		string key=Key(user,entry.exchange);
		// Misses are cached as null too, so each key is read from storage at most once per
		// instance.
		if(!cache.TryGetValue(key,out var vote)){
			string raw=read(key);
			vote=string.IsNullOrEmpty(raw)?null:JsonUtility.FromJson<ExchangeRequestEvent>(raw);
			cache[key]=vote;
		}
		// The stored record must name this same exchange and user to count.
		return vote!=null&&vote.exchange==entry.exchange&&vote.userId==user;
	}
	public bool Vote(string user,ExchangeRoadmapEntry entry){
		// Refuses empty users, exchanges that are Beta or Available, and repeat requests.
		if(string.IsNullOrEmpty(user)||!entry.Requestable||Voted(user,entry))return false;
		var evt=new ExchangeRequestEvent{ exchange=entry.exchange,status=ExchangeDevelopment.Label(entry.DevelopmentStatus),userId=user,timestamp=DateTime.UtcNow.ToString("O") };
		// Updating the cache along with the write lets Voted see the request without reading
		// storage again.
		write(Key(user,entry.exchange),JsonUtility.ToJson(evt)); cache[Key(user,entry.exchange)]=evt;
		emit(evt);return true;
	}
}
}
