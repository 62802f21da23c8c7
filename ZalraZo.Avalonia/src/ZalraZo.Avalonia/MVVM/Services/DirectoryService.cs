/*
 * Defines a dedicated exception type and plain data carriers for directory changes, merge outcomes
 * and file transfer or conversion progress. None of them hold logic; string properties start as
 * empty strings and the error list starts empty, so a fresh instance never exposes null there
 * unless a caller assigns it.
 */
using System;
using System.Collections.Generic;

namespace ZalraZo.Avalonia.MVVM.Services;

public class DirectoryServiceException : Exception
{
    public DirectoryServiceException(string message) : base(message) { }
    public DirectoryServiceException(string message, Exception innerException) : base(message, innerException) { }
}

public class DirectoryChangedEventArgs : EventArgs
{
    public string PreviousPath { get; set; } = string.Empty;
    public string NewPath { get; set; } = string.Empty;
    public bool IsLocal { get; set; }
}

public class MergeResult
{
    public bool Success { get; set; }
    public int TxFilesFound { get; set; }
    public int RxFilesFound { get; set; }
    public int TotalPairs { get; set; }
    public int SuccessfulMerges { get; set; }
    /// <summary>
    /// Starts as an empty list so errors can be added without a null check; the public setter still
    /// lets a caller replace it, null included.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}

public class TransferProgress
{
    public int CurrentFile { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public long BytesTransferred { get; set; }
    public long TotalBytes { get; set; }
    public double ProgressPercentage { get; set; }
}

public class ConversionProgress
{
    public int CurrentFile { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public double ProgressPercentage { get; set; }
}
