/*
 * Where Trike keeps its own data, such as saved jobs: a Trike folder under the user's local
 * application data folder. Transfer.DestinationAllowed refuses downloads into it.
 */
using System;
using System.IO;

static class Library {
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trike");
}
