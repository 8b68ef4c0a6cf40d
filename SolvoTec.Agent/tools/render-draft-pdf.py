"""Renders the draft PDF from the agent's render-input.json."""
import pdfdoc

pdfdoc.main("draft")
