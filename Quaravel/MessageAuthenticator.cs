/*
 * Signs messages with HMAC-SHA1 keyed by the client secret and verifies signed server responses.
 * Authenticate rejects any status other than 200. It then finds the X-Quaravel-Mac header by name,
 * ignoring case, and splits it into a nonce and a MAC. It recomputes the MAC over "token:nonce",
 * with ":body" appended when the body is not empty, and compares the two strings exactly. The
 * parsed nonce is returned through newNonce even when the MAC does not match.
 */
using System;
using System.Collections.Generic;
using Quaravel.Http;
using UnityEngine;

namespace Quaravel
{
    public class MessageAuthenticator
    {
        public const string MacHeader = "X-Quaravel-Mac";
        private string _clientSecret;

        public MessageAuthenticator(string clientSecret)
        {
            _clientSecret = clientSecret;
        }

        public string GenerateMAC()
        {
            // The MAC of an empty message.
            return GenerateMAC(string.Empty);
        }

        public string GenerateMAC(params string[] parts)
        {
            // Joins with colons, so ("tok", "n1") signs "tok:n1", the same layout that
            // Authenticate rebuilds.
            return GenerateMAC(string.Join(":", parts));
        }

        public string GenerateMAC(string message)
        {
            return Crypto.HMACSHA1(message, _clientSecret);
        }

        internal bool Authenticate(HttpResponseData pHttpResponse, string accessToken, out string newNonce)
        {
            // Only 200 counts as success; any other status, including other 2xx codes, fails
            // before the headers are read.
            return Authenticate(pHttpResponse.StatusCode != System.Net.HttpStatusCode.OK, pHttpResponse.Payload, pHttpResponse.Headers, accessToken, out newNonce);
        }

        public bool Authenticate(bool pIsError, string pBody, Dictionary<string, string> pHeaders, string accessToken, out string newNonce)
        {
            if (pIsError)
            {
                newNonce = null;
                return false;
            }

            string mac;
            if (!ExtractMac(pHeaders, out newNonce, out mac))
            {
                Debug.LogError("Malformed or missing authentication header");
                return false;
            }

            // calculate mac
            string parts = accessToken + ":" + newNonce;
            if (!string.IsNullOrEmpty(pBody))
            {
                // An empty or null body is left out: token "t", nonce "n" and body "{}" sign
                // "t:n:{}", but with no body they sign just "t:n".
                parts += ":" + pBody;
            }
            string calculatedMac = GenerateMAC(parts);
            if (calculatedMac != mac)
            {
                Debug.LogError(string.Format("Invalid MAC: expect {0}, got {1}", calculatedMac, mac));
                return false;
            }
            return true;
        }

        public bool ExtractMac(Dictionary<string, string> pHeaders, out string nonce, out string mac)
        {
            string header = null;
            foreach (var kv in pHeaders)
            {
                // The first key that matches while ignoring case wins, and the search stops there.
                if(kv.Key.Equals(MacHeader, StringComparison.InvariantCultureIgnoreCase))
                {
                    header = kv.Value;
                    break;
                }
            }

            if (header == null)
            {
                nonce = mac = null;
                return false;
            }

            return ExtractMac(header, out nonce, out mac);
        }

        public bool ExtractMac(string macHeader, out string nonce, out string mac)
        {
            // Needs exactly one colon: "n1 : abc" gives nonce "n1" and MAC "abc" after trimming,
            // while "n1:abc:x" or a header with no colon fails with both outputs null.
            string[] parts = macHeader.Split(':');
            if (parts.Length != 2)
            {
                nonce = null;
                mac = null;
                return false;
            }
            nonce = parts[0].Trim();
            mac = parts[1].Trim();
            return true;
        }
    }
}
