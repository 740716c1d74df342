/*
 * Stand-in for Valheim's console. AddString prints a line; TryRunCommand runs a typed line: its
 * first word names a console command registered with Jotunn's CommandManager, and the words after
 * it are the command's arguments.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;

public class Terminal
{
    public void AddString(string text) => Console.WriteLine(text);

    public void TryRunCommand(string text)
    {
        string[] words = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        ConsoleCommand command = CommandManager.Instance.Find(words[0]);
        if (command == null)
            AddString("Unknown command " + words[0]);
        else
            command.Run(words[1..], this);
    }
}
