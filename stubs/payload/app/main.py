# Stand-in for the product's application code in the release files, a placeholder in the payload.
